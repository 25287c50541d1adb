// Stand-in for the file-logger types of Karambolo.Extensions.Logging.File, which is not served here.
// Written from 004_Microsoft alone: the provider and options types its generic constraints name, the BindingWrapper
// properties the generated binder reads and sets, and the access-mode enum it parses.
using System.Collections.Generic;
using Microsoft.Extensions.Logging;

namespace Karambolo.Extensions.Logging.File
{
    public class FileLoggerProvider
    {
    }

    public enum LogFileAccessMode
    {
        Default,
        KeepOpen,
        OpenTemporarily,
    }

    public class FileLoggerOptions
    {
        public class BindingWrapper
        {
            public LogFileOptions.BindingWrapper[] Files { get; set; }
            public string RootPath { get; set; }
            public string BasePath { get; set; }
            public LogFileAccessMode FileAccessMode { get; set; }
            public string FileEncodingName { get; set; }
            public string DateFormat { get; set; }
            public string CounterFormat { get; set; }
            public long MaxFileSize { get; set; }
            public string TextBuilderType { get; set; }
            public bool IncludeScopes { get; set; }
            public int MaxQueueSize { get; set; }
        }
    }

    public class LogFileOptions
    {
        public class BindingWrapper
        {
            public string Path { get; set; }
            public Dictionary<string, LogLevel> MinLevel { get; set; }
            public LogFileAccessMode FileAccessMode { get; set; }
            public string FileEncodingName { get; set; }
            public string DateFormat { get; set; }
            public string CounterFormat { get; set; }
            public long MaxFileSize { get; set; }
            public string TextBuilderType { get; set; }
            public bool IncludeScopes { get; set; }
            public int MaxQueueSize { get; set; }
        }
    }
}
