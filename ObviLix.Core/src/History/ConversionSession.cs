/*
 * Plain settable data shapes for one run and for each file's outcome, with parameterless
 * constructors so the history JSON can be read back into them.
 */
namespace ObviLix.Core.History
{
    public class ConversionSession
    {
        /// <summary>
        /// Keeps the first 8 of the GUID's 32 hex digits, so ids are short but not guaranteed
        /// unique.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("N")[..8];
        /// <summary>
        /// Local time, not UTC.
        /// </summary>
        public DateTime Timestamp { get; set; } = DateTime.Now;
        public string InputDirectory { get; set; } = null!;
        public string? OutputDirectory { get; set; }
        public List<string> Formats { get; set; } = new();
        public string OutputMode { get; set; } = "";
        public int TotalFiles { get; set; }
        public int SuccessCount { get; set; }
        public int FailureCount { get; set; }
        public int SkippedCount { get; set; }
        public double ElapsedSeconds { get; set; }
        public List<ConversionFileRecord> Files { get; set; } = new();

        public ConversionSession() { }
    }

    public class ConversionFileRecord
    {
        public string SourcePath { get; set; } = "";
        public string SourceFileName { get; set; } = "";
        public long InputSize { get; set; }
        public string OutputPath { get; set; } = "";
        public long OutputSize { get; set; }
        /// <summary>
        /// Holds a status word, and a new record starts as success.
        /// </summary>
        public string Status { get; set; } = "success";
        public string? Error { get; set; }

        public ConversionFileRecord() { }
    }
}
