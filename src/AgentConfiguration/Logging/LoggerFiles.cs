namespace Citrix.Agent.Tools.AgentConfiguration.Logging
{
    /// <summary>
    /// The log file paths that LoggerBuilder chose, shared by the whole program.
    /// </summary>
    public sealed class LoggerFiles
    {
        public static LoggerFiles Instance { get; } = new LoggerFiles();

        private LoggerFiles() { }

        public bool LogFileSpecified { get; set; }
        public string LogFilename { get; set; }
        public string SymLinkLogFilename { get; set; }
    }
}
