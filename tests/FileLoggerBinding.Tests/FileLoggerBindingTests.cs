/*
 * Covers configuration binding and options plumbing for the file logger. It tests the
 * source-generated binder that fills FileLoggerOptions.BindingWrapper from a Logging:File section,
 * including its error messages and its handling of unknown keys. It also checks the named options
 * setup, the change token source tied to provider configuration, and the generated regex that
 * finds angle-bracket tags in file paths. Each test builds its own in-memory configuration through
 * Config, so no files or environment settings are involved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Text.RegularExpressions.Generated;
using Karambolo.Extensions.Logging.File;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Configuration.Binder.SourceGeneration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Configuration;
using Xunit;

namespace FileLoggerBinding.Tests
{
    public class FileLoggerBindingTests
    {
        /// <summary>
        /// Colon-separated keys form the section tree; numeric segments such as Files:0 become
        /// array elements.
        /// </summary>
        private static IConfigurationRoot Config(params (string Key, string Value)[] values) =>
            new ConfigurationBuilder().AddInMemoryCollection(values.Select(v => new KeyValuePair<string, string>(v.Key, v.Value))).Build();

        [Fact]
        public void BindsFileLoggerSection()
        {
            // "keepopen" is lower case yet binds to KeepOpen, so enum names are matched without
            // regard to case. MinLevel entries bind as a dictionary keyed by category.
            IConfigurationRoot config = Config(
                ("Logging:File:RootPath", "/var/log"), ("Logging:File:BasePath", "app"),
                ("Logging:File:FileAccessMode", "keepopen"), ("Logging:File:FileEncodingName", "utf-8"),
                ("Logging:File:DateFormat", "yyyyMMdd"), ("Logging:File:CounterFormat", "000"),
                ("Logging:File:MaxFileSize", "1048576"), ("Logging:File:TextBuilderType", "Json"),
                ("Logging:File:IncludeScopes", "true"), ("Logging:File:MaxQueueSize", "100"),
                ("Logging:File:Files:0:Path", "app-<counter>.log"), ("Logging:File:Files:0:MinLevel:Default", "Warning"),
                ("Logging:File:Files:0:MinLevel:Microsoft", "None"), ("Logging:File:Files:0:MaxFileSize", "10"),
                ("Logging:File:Files:1:Path", "trace.log"), ("Logging:File:Files:1:FileAccessMode", "OpenTemporarily"),
                ("Logging:File:Files:1:IncludeScopes", "false"), ("Logging:File:Files:1:MaxQueueSize", "5"));
            var wrapper = new FileLoggerOptions.BindingWrapper();

            config.GetSection("Logging:File").Bind_FileLoggerOptionsBindingWrapper(wrapper);

            Assert.Equal(("/var/log", "app", LogFileAccessMode.KeepOpen, "utf-8", "yyyyMMdd", "000"),
                (wrapper.RootPath, wrapper.BasePath, wrapper.FileAccessMode, wrapper.FileEncodingName, wrapper.DateFormat, wrapper.CounterFormat));
            Assert.Equal((1048576L, "Json", true, 100), (wrapper.MaxFileSize, wrapper.TextBuilderType, wrapper.IncludeScopes, wrapper.MaxQueueSize));
            Assert.Equal(2, wrapper.Files.Length);
            Assert.Equal("app-<counter>.log", wrapper.Files[0].Path);
            Assert.Equal(LogLevel.Warning, wrapper.Files[0].MinLevel["Default"]);
            Assert.Equal(LogLevel.None, wrapper.Files[0].MinLevel["Microsoft"]);
            Assert.Equal(10, wrapper.Files[0].MaxFileSize);
            // A file entry with no MinLevel keys leaves MinLevel null rather than an empty
            // dictionary.
            Assert.Equal(("trace.log", LogFileAccessMode.OpenTemporarily, false, 5, null),
                (wrapper.Files[1].Path, wrapper.Files[1].FileAccessMode, wrapper.Files[1].IncludeScopes, wrapper.Files[1].MaxQueueSize, wrapper.Files[1].MinLevel));
        }

        [Theory]
        [InlineData("Logging:File:MaxFileSize", "big")]
        [InlineData("Logging:File:MaxQueueSize", "1.5")]
        [InlineData("Logging:File:IncludeScopes", "yes")]
        [InlineData("Logging:File:Files:0:FileAccessMode", "Sometimes")]
        [InlineData("Logging:File:Files:0:MinLevel:Default", "Loud")]
        public void BadValueNamesItsPath(string key, string value)
        {
            // Each bad value must raise an exception whose message quotes the full key path, for
            // example 'Logging:File:Files:0:FileAccessMode'.
            var ex = Assert.Throws<InvalidOperationException>(() =>
                Config((key, value)).GetSection("Logging:File").Bind_FileLoggerOptionsBindingWrapper(new FileLoggerOptions.BindingWrapper()));
            Assert.Contains($"'{key}'", ex.Message);
        }

        [Fact]
        public void UnknownKeysRefusedOnlyWhenAsked()
        {
            IConfigurationSection section = Config(("File:RootPath", "x"), ("File:Files:0:Colour", "red")).GetSection("File");
            var wrapper = new FileLoggerOptions.BindingWrapper();
            // The wrapper is passed by ref, so the binder may replace the instance. By default the
            // unknown Colour key under Files:0 is ignored.
            ConfigurationBindingHelpers.BindCore(section, ref wrapper, false, new BinderOptions());
            Assert.Equal("x", wrapper.RootPath);

            // With ErrorOnUnknownConfiguration set, the same section fails, and the message names
            // the unknown key.
            var ex = Assert.Throws<InvalidOperationException>(() =>
                ConfigurationBindingHelpers.BindCore(section, ref wrapper, false, new BinderOptions { ErrorOnUnknownConfiguration = true }));
            Assert.Contains("'Colour'", ex.Message);
        }

        [Fact]
        public void OptionsSetupConfiguresItsOwnNameOnly()
        {
            var named = new List<string>();
            // The setup is tied to the name "audit", so Configure runs its delegate only for that
            // name and skips "other".
            var setup = new FileLoggerOptionsSetup<FileLoggerProvider, FileLoggerOptions>("audit", o => named.Add("audit"));
            setup.Configure("audit", new FileLoggerOptions());
            setup.Configure("other", new FileLoggerOptions());
            Assert.Equal(new[] { "audit" }, named);
        }

        [Fact]
        public void ChangeTokenFiresWhenProviderConfigurationReloads()
        {
            // Provider settings live under the provider's full type name. AddConfiguration exposes
            // them through ILoggerProviderConfiguration.
            IConfigurationRoot config = Config(("Logging:" + typeof(FileLoggerProvider).FullName + ":RootPath", "logs"));
            using ServiceProvider services = new ServiceCollection()
                .AddLogging(b => b.AddConfiguration(config.GetSection("Logging")))
                .BuildServiceProvider();
            var providerConfig = services.GetRequiredService<ILoggerProviderConfiguration<FileLoggerProvider>>();
            Assert.Equal("logs", providerConfig.Configuration["RootPath"]);

            var source = new FileLoggerOptionsChangeTokenSource<FileLoggerProvider, FileLoggerOptions>("audit", providerConfig);
            bool fired = false;
            source.GetChangeToken().RegisterChangeCallback(_ => fired = true, null);
            Assert.Equal("audit", source.Name);
            // Reload fires the token even though no value changed.
            config.Reload();
            Assert.True(fired);
        }

        [Fact]
        public void AngleTagRegexFindsTagsAndFormats()
        {
            // Group 1 is the tag name and group 2 the format after the colon. "<level: u3>" gives
            // ("level", "u3"), so the space after the colon is not captured. "<counter>" gives an
            // empty format, and "<>" gives no match.
            var tags = AngleTagRegex.Instance.Matches("logs/<date:yyyy-MM-dd>/app-<counter>-<level: u3>.log<>")
                .Select(m => (m.Groups[1].Value, m.Groups[2].Value));
            Assert.Equal(new[] { ("date", "yyyy-MM-dd"), ("counter", ""), ("level", "u3") }, tags);
        }
    }
}
