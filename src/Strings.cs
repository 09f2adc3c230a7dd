/*
 * Holds the fixed texts the console prints and logs. The methods fill a value into their text, so
 * Param_PORTNUMBER(0) gives "PORTNUMBER 0 is not a valid port number."
 */
namespace AgentConfigurationConsole
{
    /// <summary>
    /// The texts that the console prints and logs.
    /// </summary>
    internal static class Strings
    {
        public static string UsageTextHelp => "Shows this help.";
        public static string UsageTextNotStrict => "Warns about switches that do not fit the execution mode instead of failing.";
        public static string UsageTextConfirm => "Asks for confirmation before the configuration is committed.";
        public static string UsageTextPause => "Waits for a key before the program exits.";
        public static string UsageTextLogFile => "Writes the log to this file instead of the default log file.";
        public static string UsageTextExecutionMode => "Configure (default), Reconfigure, DumpConfiguration, Unconfigure or Upgrade.";
        public static string UsageTextFarmGuid => "The site GUID. Not together with CONTROLLERS.";
        public static string UsageTextControllers => "The controller names, separated by spaces. Not together with SITE_GUID.";
        /// <summary>
        /// The default of 80 matches the port the model loads when none is stored.
        /// </summary>
        public static string UsageTextWcfPortNumber => "The port the agent listens on (default 80).";
        public static string UsageTextFirewall => "true opens the agent's port in the firewall.";
        public static string UsageTextProxyConfig => "The proxy configuration.";
        /// <summary>
        /// The tests look for this exact text in the output of a /NotStrict run, so rewording it
        /// fails them.
        /// </summary>
        public static string Param_BothFarmGuidandControllerNamesSpecified => "SITE_GUID and CONTROLLERS must not both be specified.";
        public static string Confirm => "Commit this configuration? Press Y for yes or N for no.";
        public static string Confirm_Yes => "Yes";

        public static string Param_PORTNUMBER(int port) => $"PORTNUMBER {port} is not a valid port number.";
        /// <summary>
        /// Takes the switch name: ShouldNotBeDefined("CONTROLLERS") gives "CONTROLLERS must not be
        /// specified in this execution mode."
        /// </summary>
        public static string ShouldNotBeDefined(string paramName) => $"{paramName} must not be specified in this execution mode.";
        /// <summary>
        /// Takes the exit code as text, and the tests find "Exit code: Success" in the log, so the
        /// code's name goes in here.
        /// </summary>
        public static string ExitCode(string exitCode) => $"Exit code: {exitCode}";
        public static string ProductHeaderName(string version) => $"Agent Configuration Console {version}";
        public static string CopyrightNotice(string year) => $"Copyright (c) {year}. All rights reserved.";
        public static string ProgramStartTime(string time) => $"Program start time: {time}";
        public static string CommandLineValues(string commandLine) => $"Command line: {commandLine}";
        public static string Exception(string message) => $"Error: {message}";
    }
}
