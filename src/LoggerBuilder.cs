using Citrix.Agent.Tools.AgentConfiguration.Logging;
using System;
using System.Globalization;
using System.IO;

namespace AgentConfigurationConsole
{
    /// <summary>
    /// Chooses the log file path and records it in LoggerFiles.Instance before the file logger is
    /// created.
    /// </summary>
    internal sealed class LoggerBuilder
    {
        private LoggerBuilder() { }

        public static ILogger Create(string logFilename)
        {
            // Default name: executable name plus local time, for example
            // "tool_2020-01-02_03-04-05.log". The file goes under the machine-wide windir Temp folder,
            // and a second path under the user's temp folder is recorded as SymLinkLogFilename.
            if (string.IsNullOrEmpty(logFilename))
            {
                string filePrefix = Path.GetFileNameWithoutExtension(Environment.GetCommandLineArgs()[0]);
                filePrefix += DateTime.Now.ToString("_yyyy-MM-dd_HH-mm-ss", CultureInfo.CurrentCulture);
                logFilename = Path.Combine(Environment.GetEnvironmentVariable("windir", EnvironmentVariableTarget.Machine) + @"\Temp", filePrefix + ".log");

                LoggerFiles.Instance.LogFileSpecified = false;
                LoggerFiles.Instance.LogFilename = logFilename;
                LoggerFiles.Instance.SymLinkLogFilename = Path.Combine(Path.GetTempPath(), filePrefix + ".log");
            }
            else
            {
                // A user path may contain %VARS% and may be relative, in which case it resolves
                // against the current directory.
                logFilename = Path.GetFullPath(Environment.ExpandEnvironmentVariables(logFilename));

                LoggerFiles.Instance.LogFileSpecified = true;
                LoggerFiles.Instance.LogFilename = logFilename;
            }

            return new FileLogger(logFilename);
        }
    }
}
