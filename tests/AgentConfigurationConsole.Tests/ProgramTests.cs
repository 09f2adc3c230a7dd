/*
 * End-to-end tests that start the built console under mono and judge it only by exit code, printed
 * output, log file and firewall rule file. Each test gets a fresh temp folder. MONO_REGISTRY_PATH
 * sends registry writes into it, and PATH starts with a stubs folder, so netsh resolves to a stub
 * whose rules file is named by NETSH_RULES. /LogFilename sends the log into the same folder.
 * Stored values are checked by running DumpConfiguration and searching its output.
 */
using Citrix.Agent.Tools.AgentConfiguration;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace AgentConfigurationConsole.Tests
{
    /// <summary>
    /// Runs the built program under mono with its own registry folder and log file. The tests share
    /// the single-instance lock, so they stay in this one class and do not run in parallel.
    /// </summary>
    public sealed class ProgramTests : IDisposable
    {
        /// <summary>
        /// A new folder for each test instance, removed with all its contents in Dispose, so no
        /// stored configuration carries over between tests.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        public ProgramTests()
        {
            Directory.CreateDirectory(_folder);
        }

        public void Dispose()
        {
            Directory.Delete(_folder, true);
        }

        private string LogFile => Path.Combine(_folder, "test.log");

        private string RulesFile => Path.Combine(_folder, "firewall.rules");

        /// <summary>
        /// A missing rules file reads as no rules.
        /// </summary>
        private string[] FirewallRules => File.Exists(RulesFile) ? File.ReadAllLines(RulesFile) : new string[0];

        private (int ExitCode, string Output) Run(params string[] args)
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AgentConfigurationConsole.exe");
            var startInfo = new ProcessStartInfo("mono")
            {
                Arguments = string.Join(" ", new[] { exe }.Concat(args).Concat(new[] { "/LogFilename", LogFile }).Select(a => "\"" + a + "\"")),
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardInput = true
            };
            startInfo.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(_folder, "registry");
            // Found relative to the test output folder and joined with ':', the Unix PATH
            // separator.
            string stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs"));
            startInfo.EnvironmentVariables["PATH"] = stubs + ":" + Environment.GetEnvironmentVariable("PATH");
            startInfo.EnvironmentVariables["NETSH_RULES"] = RulesFile;
            using (Process process = Process.Start(startInfo))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return (process.ExitCode, output);
            }
        }

        private string Dump()
        {
            // Fails the calling test unless the dump itself exits 0.
            var result = Run("/ExecutionMode", "DumpConfiguration");
            Assert.Equal(0, result.ExitCode);
            return result.Output;
        }

        [Fact]
        public void HelpPrintsEverySwitchAndTheReturnCodes()
        {
            var result = Run("/?");

            Assert.Equal(0, result.ExitCode);
            // The value names shown come from UsageText, which appends <value name> to each value
            // switch.
            Assert.Contains("/PORTNUMBER <port>", result.Output);
            Assert.Contains("/LogFilename | /Log <file>", result.Output);
            Assert.Contains("2 - Commit Failed", result.Output);
        }

        [Fact]
        public void ConfigureStoresTheValuesThatDumpConfigurationPrints()
        {
            Assert.Equal(0, Run("/CONTROLLERS", "ddc1 ddc2", "/PORTNUMBER", "8080", "/PROXY_CONFIG", "proxy:3128").ExitCode);

            string dump = Dump();
            Assert.Contains("ControllerNames: ddc1 ddc2", dump);
            Assert.Contains("WcfPort: 8080", dump);
            Assert.Contains("ProxyConfig: proxy:3128", dump);
        }

        [Fact]
        public void ReconfigureWithoutPortKeepsTheStoredPort()
        {
            // Stores 8080 first, so the Reconfigure run, which names no port, can only show 8080
            // if the stored value was kept.
            Assert.Equal(0, Run("/SITE_GUID", "site-1", "/PORTNUMBER", "8080").ExitCode);
            Assert.Equal(0, Run("/ExecutionMode", "Reconfigure", "/SITE_GUID", "site-2").ExitCode);

            string dump = Dump();
            Assert.Contains("FarmGuid: site-2", dump);
            Assert.Contains("WcfPort: 8080", dump);
        }

        [Fact]
        public void UnconfigureRemovesTheStoredConfigurationAndFirewallRule()
        {
            Assert.Equal(0, Run("/CONTROLLERS", "ddc1", "/PORTNUMBER", "8080", "/ENABLE_FIREWALL_PORT", "true").ExitCode);
            Assert.Equal(0, Run("/ExecutionMode", "Unconfigure").ExitCode);

            Assert.Empty(FirewallRules);

            string dump = Dump();
            // The newline ends the match, which requires an empty name and keeps "WcfPort: 80"
            // from matching a leftover "WcfPort: 8080".
            Assert.Contains("ControllerNames: " + Environment.NewLine, dump);
            Assert.Contains("WcfPort: 80" + Environment.NewLine, dump);
        }

        [Fact]
        public void UpgradeKeepsTheStoredConfigurationAndOpensItsFirewallPortAgain()
        {
            Assert.Equal(0, Run("/CONTROLLERS", "ddc1", "/PORTNUMBER", "8080", "/ENABLE_FIREWALL_PORT", "true").ExitCode);
            // With the rules file removed, the single rule found next can only come from the
            // Upgrade run.
            File.Delete(RulesFile);
            Assert.Equal(0, Run("/ExecutionMode", "Upgrade").ExitCode);

            Assert.Contains("localport=8080", Assert.Single(FirewallRules));

            string dump = Dump();
            Assert.Contains("ControllerNames: ddc1", dump);
            Assert.Contains("WcfPort: 8080", dump);
        }

        [Fact]
        public void EnableFirewallPortOpensThePortAndFalseClosesIt()
        {
            Assert.Equal(0, Run("/CONTROLLERS", "ddc1", "/ENABLE_FIREWALL_PORT", "true", "/PORTNUMBER", "8080").ExitCode);
            Assert.Contains("localport=8080", Assert.Single(FirewallRules));

            // With the flag false the rule is deleted and nothing is added, leaving no rules.
            Assert.Equal(0, Run("/ExecutionMode", "Reconfigure", "/CONTROLLERS", "ddc1", "/ENABLE_FIREWALL_PORT", "false").ExitCode);
            Assert.Empty(FirewallRules);
        }

        [Fact]
        public void StrictModeRejectsSwitchesThatDoNotFitAndNotStrictOnlyWarns()
        {
            // Exit code 1 is InvalidCommandLineOptions. Port 0 is rejected, while 65535 is
            // accepted and stored.
            Assert.Equal(1, Run("/SITE_GUID", "site-1", "/CONTROLLERS", "ddc1").ExitCode);
            Assert.Equal(1, Run("/PORTNUMBER", "0").ExitCode);
            Assert.Equal(0, Run("/PORTNUMBER", "65535").ExitCode);
            Assert.Contains("WcfPort: 65535", Dump());
            // The rejected DumpConfiguration run stores nothing, so ControllerNames stays empty.
            Assert.Equal(1, Run("/ExecutionMode", "DumpConfiguration", "/CONTROLLERS", "ddc1").ExitCode);
            Assert.Contains("ControllerNames: " + Environment.NewLine, Dump());

            // /NotStrict turns the conflict into a printed warning, and the values are still
            // stored.
            var result = Run("/SITE_GUID", "site-1", "/CONTROLLERS", "ddc1", "/NotStrict");
            Assert.Equal(0, result.ExitCode);
            Assert.Contains("SITE_GUID and CONTROLLERS must not both be specified.", result.Output);
            Assert.Contains("FarmGuid: site-1", Dump());
        }

        [Fact]
        public void ParsingTakesCombinedValuesAndRejectsUnknownSwitchesAndBadValues()
        {
            // Lower case and the colon form are both accepted.
            Assert.Equal(0, Run("/portnumber:8080").ExitCode);
            Assert.Contains("WcfPort: 8080", Dump());

            // Main's -3 is seen as the process status 253 under mono.
            Assert.Equal(253, Run("/Unknown").ExitCode);
            // A value that fails conversion ends the same way as an unknown switch.
            Assert.Equal(253, Run("/PORTNUMBER", "eighty").ExitCode);
        }

        [Fact]
        public void LogFilenameReceivesTheHeaderCommandLineFunctionsAndExitCode()
        {
            Assert.Equal(0, Run("/CONTROLLERS", "ddc1").ExitCode);

            string log = File.ReadAllText(LogFile);
            Assert.Contains("Command line: ", log);
            Assert.Contains("/CONTROLLERS", log);
            // The enter line comes from the logging wrapper around Commit, named by class and
            // method.
            Assert.Contains("Enter MainDataModel.Commit", log);
            Assert.Contains("Exit code: Success", log);
        }

        [Fact]
        public void SecondInstanceExitsAlreadyRunningAndChangesNothing()
        {
            // The test process takes the lock itself, so the child finds it taken and exits with
            // 3, AlreadyRunning. The finally block releases the lock so the Dump below can run.
            Assert.True(SingleApplicationInstance.IsFirstInstance());
            try
            {
                Assert.Equal(3, Run("/CONTROLLERS", "ddc1").ExitCode);
            }
            finally
            {
                SingleApplicationInstance.ReleaseInstance();
            }
            // The refused run stored nothing.
            Assert.Contains("ControllerNames: " + Environment.NewLine, Dump());
        }
    }
}
