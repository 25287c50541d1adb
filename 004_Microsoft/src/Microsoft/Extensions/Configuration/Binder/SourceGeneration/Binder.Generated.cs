using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Configuration.Binder.SourceGeneration;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Configuration;
using Karambolo.Extensions.Logging.File;
#nullable enable

namespace Microsoft.Extensions.Configuration.Binder.SourceGeneration
{
    /// <summary>
    /// Provides methods to bind 'Karambolo.Extensions.Logging.File.FileLoggerOptions.BindingWrapper' with an <see cref="IConfiguration"/> object.
    /// </summary>
    [GeneratedCode("Microsoft.Extensions.Configuration.Binder.SourceGeneration", "9.0.11.2809")]
    internal static class ConfigurationBindingHelpers
    {
        /// <summary>
        /// Binds the configuration instance to the given instance of type <see cref="Karambolo.Extensions.Logging.File.FileLoggerOptions.BindingWrapper"/>.
        /// </summary>
        /// <param name="configuration">Configuration instance to bind.</param>
        /// <param name="instance">An instance of <see cref="Karambolo.Extensions.Logging.File.FileLoggerOptions.BindingWrapper"/> to bind to.</param>
        [BindingData(1, "mrNST8PO+3RMVP2yTFNOG+gOAABGaWxlTG9nZ2VyRmFjdG9yeUV4dGVuc2lvbnMuY3M=")]
        public static void Bind_FileLoggerOptionsBindingWrapper(this IConfiguration configuration, object instance)
        {
            ArgumentNullException.ThrowIfNull(configuration, nameof(configuration));
            if (instance is null)
            {
                return;
            }

            global::Karambolo.Extensions.Logging.File.FileLoggerOptions.BindingWrapper o = (global::Karambolo.Extensions.Logging.File.FileLoggerOptions.BindingWrapper)instance;
            BindCore(configuration, ref o, defaultValueIfNotFound: false, binderOptions: null);
        }

        public static void BindCore(IConfiguration configuration, ref System.Collections.Generic.Dictionary<string, global::Microsoft.Extensions.Logging.LogLevel> instance, bool defaultValueIfNotFound, BinderOptions? binderOptions)
        {
            foreach (IConfigurationSection section in configuration.GetChildren())
            {
                string stringValue = section.Value!;
                if (stringValue is not null && !string.IsNullOrEmpty(stringValue))
                {
                    instance[section.Key] = ParseEnum<global::Microsoft.Extensions.Logging.LogLevel>(stringValue, section.Path);
                }
            }
        }

        public static void BindCore(IConfiguration configuration, ref Karambolo.Extensions.Logging.File.LogFileOptions.BindingWrapper instance, bool defaultValueIfNotFound, BinderOptions? binderOptions)
        {
            ValidateConfigurationKeys(typeof(global::Karambolo.Extensions.Logging.File.LogFileOptions.BindingWrapper), s_configKeys_LogFileOptionsBindingWrapper, configuration, binderOptions);
            string stringValue;
            if ((stringValue = configuration["Path"]) != null)
            {
                instance.Path = stringValue;
            }
            else if (defaultValueIfNotFound)
            {
                string value = instance.Path;
                if (value is not null)
                {
                    instance.Path = value;
                }
            }
            IConfigurationSection? section = AsConfigWithChildren(configuration.GetSection("MinLevel")) as IConfigurationSection;
            if (section is not null)
            {
                System.Collections.Generic.Dictionary<string, global::Microsoft.Extensions.Logging.LogLevel> field = instance.MinLevel ?? new System.Collections.Generic.Dictionary<string, global::Microsoft.Extensions.Logging.LogLevel>();
                BindCore(section, ref field, defaultValueIfNotFound: false, binderOptions);
                instance.MinLevel = field;
            }
            else
            {
                instance.MinLevel = instance.MinLevel;
            }
            if ((stringValue = configuration["FileAccessMode"]) is not null && !string.IsNullOrEmpty(stringValue))
            {
                instance.FileAccessMode = ParseEnum<global::Karambolo.Extensions.Logging.File.LogFileAccessMode>(stringValue, configuration.GetSection("FileAccessMode").Path);
            }
            else if (defaultValueIfNotFound)
            {
                instance.FileAccessMode = instance.FileAccessMode;
            }
            if ((stringValue = configuration["FileEncodingName"]) != null)
            {
                instance.FileEncodingName = stringValue;
            }
            else if (defaultValueIfNotFound)
            {
                string value = instance.FileEncodingName;
                if (value is not null)
                {
                    instance.FileEncodingName = value;
                }
            }
            if ((stringValue = configuration["DateFormat"]) != null)
            {
                instance.DateFormat = stringValue;
            }
            else if (defaultValueIfNotFound)
            {
                string value = instance.DateFormat;
                if (value is not null)
                {
                    instance.DateFormat = value;
                }
            }
            if ((stringValue = configuration["CounterFormat"]) != null)
            {
                instance.CounterFormat = stringValue;
            }
            else if (defaultValueIfNotFound)
            {
                string value = instance.CounterFormat;
                if (value is not null)
                {
                    instance.CounterFormat = value;
                }
            }
            if ((stringValue = configuration["MaxFileSize"]) is not null && !string.IsNullOrEmpty(stringValue))
            {
                instance.MaxFileSize = ParseLong(stringValue, configuration.GetSection("MaxFileSize").Path);
            }
            else if (defaultValueIfNotFound)
            {
                instance.MaxFileSize = instance.MaxFileSize;
            }
            if ((stringValue = configuration["TextBuilderType"]) != null)
            {
                instance.TextBuilderType = stringValue;
            }
            else if (defaultValueIfNotFound)
            {
                string value = instance.TextBuilderType;
                if (value is not null)
                {
                    instance.TextBuilderType = value;
                }
            }
            if ((stringValue = configuration["IncludeScopes"]) is not null && !string.IsNullOrEmpty(stringValue))
            {
                instance.IncludeScopes = ParseBool(stringValue, configuration.GetSection("IncludeScopes").Path);
            }
            else if (defaultValueIfNotFound)
            {
                instance.IncludeScopes = instance.IncludeScopes;
            }
            if ((stringValue = configuration["MaxQueueSize"]) is not null && !string.IsNullOrEmpty(stringValue))
            {
                instance.MaxQueueSize = ParseInt(stringValue, configuration.GetSection("MaxQueueSize").Path);
            }
            else if (defaultValueIfNotFound)
            {
                instance.MaxQueueSize = instance.MaxQueueSize;
            }
        }

        public static void BindCore(IConfiguration configuration, ref Karambolo.Extensions.Logging.File.LogFileOptions.BindingWrapper[] instance, bool defaultValueIfNotFound, BinderOptions? binderOptions)
        {
            List<global::Karambolo.Extensions.Logging.File.LogFileOptions.BindingWrapper> items = [];
            foreach (IConfigurationSection section in configuration.GetChildren())
            {
                if (string.IsNullOrEmpty(section.Value) || section.GetChildren().Any())
                {
                    global::Karambolo.Extensions.Logging.File.LogFileOptions.BindingWrapper obj = new global::Karambolo.Extensions.Logging.File.LogFileOptions.BindingWrapper();
                    BindCore(section, ref obj, defaultValueIfNotFound: false, binderOptions);
                    items.Add(obj);
                }
            }
            int count = instance.Length;
            Array.Resize(ref instance, count + items.Count);
            items.CopyTo(instance, count);
        }

        public static void BindCore(IConfiguration configuration, ref Karambolo.Extensions.Logging.File.FileLoggerOptions.BindingWrapper instance, bool defaultValueIfNotFound, BinderOptions? binderOptions)
        {
            ValidateConfigurationKeys(typeof(global::Karambolo.Extensions.Logging.File.FileLoggerOptions.BindingWrapper), s_configKeys_FileLoggerOptionsBindingWrapper, configuration, binderOptions);
            IConfigurationSection? section = AsConfigWithChildren(configuration.GetSection("Files")) as IConfigurationSection;
            string stringValue;
            if (section is not null)
            {
                global::Karambolo.Extensions.Logging.File.LogFileOptions.BindingWrapper[] field = instance.Files ?? [];
                BindCore(section, ref field, defaultValueIfNotFound: false, binderOptions);
                instance.Files = field;
            }
            else
            {
                instance.Files = instance.Files;
            }
            if ((stringValue = configuration["RootPath"]) != null)
            {
                instance.RootPath = stringValue;
            }
            else if (defaultValueIfNotFound)
            {
                string value = instance.RootPath;
                if (value is not null)
                {
                    instance.RootPath = value;
                }
            }
            if ((stringValue = configuration["BasePath"]) != null)
            {
                instance.BasePath = stringValue;
            }
            else if (defaultValueIfNotFound)
            {
                string value = instance.BasePath;
                if (value is not null)
                {
                    instance.BasePath = value;
                }
            }
            if ((stringValue = configuration["FileAccessMode"]) is not null && !string.IsNullOrEmpty(stringValue))
            {
                instance.FileAccessMode = ParseEnum<global::Karambolo.Extensions.Logging.File.LogFileAccessMode>(stringValue, configuration.GetSection("FileAccessMode").Path);
            }
            else if (defaultValueIfNotFound)
            {
                instance.FileAccessMode = instance.FileAccessMode;
            }
            if ((stringValue = configuration["FileEncodingName"]) != null)
            {
                instance.FileEncodingName = stringValue;
            }
            else if (defaultValueIfNotFound)
            {
                string value = instance.FileEncodingName;
                if (value is not null)
                {
                    instance.FileEncodingName = value;
                }
            }
            if ((stringValue = configuration["DateFormat"]) != null)
            {
                instance.DateFormat = stringValue;
            }
            else if (defaultValueIfNotFound)
            {
                string value = instance.DateFormat;
                if (value is not null)
                {
                    instance.DateFormat = value;
                }
            }
            if ((stringValue = configuration["CounterFormat"]) != null)
            {
                instance.CounterFormat = stringValue;
            }
            else if (defaultValueIfNotFound)
            {
                string value = instance.CounterFormat;
                if (value is not null)
                {
                    instance.CounterFormat = value;
                }
            }
            if ((stringValue = configuration["MaxFileSize"]) is not null && !string.IsNullOrEmpty(stringValue))
            {
                instance.MaxFileSize = ParseLong(stringValue, configuration.GetSection("MaxFileSize").Path);
            }
            else if (defaultValueIfNotFound)
            {
                instance.MaxFileSize = instance.MaxFileSize;
            }
            if ((stringValue = configuration["TextBuilderType"]) != null)
            {
                instance.TextBuilderType = stringValue;
            }
            else if (defaultValueIfNotFound)
            {
                string value = instance.TextBuilderType;
                if (value is not null)
                {
                    instance.TextBuilderType = value;
                }
            }
            if ((stringValue = configuration["IncludeScopes"]) is not null && !string.IsNullOrEmpty(stringValue))
            {
                instance.IncludeScopes = ParseBool(stringValue, configuration.GetSection("IncludeScopes").Path);
            }
            else if (defaultValueIfNotFound)
            {
                instance.IncludeScopes = instance.IncludeScopes;
            }
            if ((stringValue = configuration["MaxQueueSize"]) is not null && !string.IsNullOrEmpty(stringValue))
            {
                instance.MaxQueueSize = ParseInt(stringValue, configuration.GetSection("MaxQueueSize").Path);
            }
            else if (defaultValueIfNotFound)
            {
                instance.MaxQueueSize = instance.MaxQueueSize;
            }
        }

        public static void ValidateConfigurationKeys(Type type, Lazy<HashSet<string>> keys, IConfiguration configuration, BinderOptions? binderOptions)
        {
            if (binderOptions?.ErrorOnUnknownConfiguration is true)
            {
                List<string>? temp = null;
                foreach (IConfigurationSection section in configuration.GetChildren())
                {
                    if (!keys.Value.Contains(section.Key))
                    {
                        (temp ??= []).Add($"'{section.Key}'");
                    }
                }
                if (temp is not null)
                {
                    throw new InvalidOperationException($"'ErrorOnUnknownConfiguration' was set on the provided BinderOptions, but the following properties were not found on the instance of {type}: {string.Join(", ", temp)}");
                }
            }
        }

        public static IConfiguration? AsConfigWithChildren(IConfiguration configuration)
        {
            foreach (IConfigurationSection _ in configuration.GetChildren())
            {
                return configuration;
            }
            return null;
        }

        public static T ParseEnum<T>(string value, string path)
            where T : struct
        {
            try
            {
                return Enum.Parse<T>(value, ignoreCase: true);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"Failed to convert configuration value at '{path}' to type '{typeof(T)}'.", ex);
            }
        }

        public static long ParseLong(string value, string path)
        {
            try
            {
                return long.Parse(value, provider: CultureInfo.InvariantCulture);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"Failed to convert configuration value at '{path}' to type '{typeof(long)}'.", ex);
            }
        }
        public static bool ParseBool(string value, string path)
        {
            try
            {
                return bool.Parse(value);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"Failed to convert configuration value at '{path}' to type '{typeof(bool)}'.", ex);
            }
        }
        public static int ParseInt(string value, string path)
        {
            try
            {
                return int.Parse(value, provider: CultureInfo.InvariantCulture);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"Failed to convert configuration value at '{path}' to type '{typeof(int)}'.", ex);
            }
        }

        private static readonly Lazy<HashSet<string>> s_configKeys_LogFileOptionsBindingWrapper = new Lazy<HashSet<string>>(()=> new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "Path", "MinLevel", "FileAccessMode", "FileEncodingName", "DateFormat", "CounterFormat", "MaxFileSize", "TextBuilderType", "IncludeScopes", "MaxQueueSize" });
        private static readonly Lazy<HashSet<string>> s_configKeys_FileLoggerOptionsBindingWrapper = new Lazy<HashSet<string>>(()=> new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "Files", "RootPath", "BasePath", "FileAccessMode", "FileEncodingName", "DateFormat", "CounterFormat", "MaxFileSize", "TextBuilderType", "IncludeScopes", "MaxQueueSize" });
    }
}

namespace System.Runtime.CompilerServices
{
    [GeneratedCode("Microsoft.Extensions.Configuration.Binder.SourceGeneration", "9.0.11.2809")]
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    internal sealed class BindingDataAttribute : Attribute
    {
        public BindingDataAttribute(int version, string data)
        {
        }
    }
}
