namespace AgentConfigurationConsole
{
    /// <summary>
    /// The process exit codes that Program sets and ShowHelp lists.
    /// </summary>
    internal enum ExitCode
    {
        Success = 0,
        InvalidCommandLineOptions = 1,
        CommitFailed = 2,
        AlreadyRunning = 3
    }
}
