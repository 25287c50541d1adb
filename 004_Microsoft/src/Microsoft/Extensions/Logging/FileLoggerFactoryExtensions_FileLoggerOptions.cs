/*
 * Two internal generic classes connect file logger options to the options system for one options
 * name. One tells the options system when the provider's configuration section changes, so the
 * named options can be rebuilt. The other runs a given action on the options instance with that
 * name.
 */
using System;
using Karambolo.Extensions.Logging.File;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Configuration;
using Microsoft.Extensions.Options;

namespace Microsoft.Extensions.Logging
{
    /// <summary>
    /// The base class watches the configuration's reload token, so a reload marks the named options
    /// as changed.
    /// </summary>
    internal sealed class FileLoggerOptionsChangeTokenSource<TProvider, TOptions> : ConfigurationChangeTokenSource<TOptions>
        where TProvider : FileLoggerProvider
        where TOptions : FileLoggerOptions
    {
        public FileLoggerOptionsChangeTokenSource(string optionsName, ILoggerProviderConfiguration<TProvider> providerConfiguration)
            : base(optionsName, providerConfiguration.Configuration)
        { }
    }

    internal sealed class FileLoggerOptionsSetup<TProvider, TOptions> : ConfigureNamedOptions<TOptions>
        where TProvider : FileLoggerProvider
        where TOptions : FileLoggerOptions
    {
        /// <summary>
        /// The action runs only for options requested under the same name.
        /// </summary>
        public FileLoggerOptionsSetup(string name, Action<TOptions> action)
            : base(name, action)
        { }
    }
}
