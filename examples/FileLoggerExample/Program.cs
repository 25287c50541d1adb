using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Text.RegularExpressions.Generated;
using Karambolo.Extensions.Logging.File;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Configuration.Binder.SourceGeneration;

// Binds the Logging:File section of appsettings.json (or the file given) through the generated binder, prints it,
// and lists the tags of each file's path template.
IConfigurationRoot config = new ConfigurationBuilder()
    .AddJsonFile(Path.GetFullPath(args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "appsettings.json")))
    .Build();

var options = new FileLoggerOptions.BindingWrapper();
config.GetSection("Logging:File").Bind_FileLoggerOptionsBindingWrapper(options);

Console.WriteLine($"RootPath={options.RootPath} FileAccessMode={options.FileAccessMode} MaxFileSize={options.MaxFileSize} IncludeScopes={options.IncludeScopes}");
foreach (LogFileOptions.BindingWrapper file in options.Files ?? [])
{
    Console.WriteLine($"File {file.Path}: MinLevel {string.Join(", ", (file.MinLevel ?? []).Select(l => l.Key + "=" + l.Value))}, MaxQueueSize={file.MaxQueueSize}");
    foreach (Match tag in AngleTagRegex.Instance.Matches(file.Path ?? ""))
        Console.WriteLine($"  tag <{tag.Groups[1].Value}> format '{tag.Groups[2].Value}'");
}
