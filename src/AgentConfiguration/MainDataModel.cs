/*
 * Loads the agent configuration from the registry into ConfigurationData once, when the model is
 * constructed. Commit then acts on it according to ExecutionMode. It either writes it back and
 * opens or closes the firewall port through netsh, prints it, or deletes it along with the rule.
 * Missing values fall back to defaults and Commit writes every value back. So any value a run
 * leaves alone keeps what was stored.
 */
using Citrix.Agent.Tools.AgentConfiguration.Logging;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.Reflection;
using System.Security.Principal;

namespace Citrix.Agent.Tools.AgentConfiguration
{
    /// <summary>
    /// The configuration kept under HKEY_LOCAL_MACHINE\SOFTWARE\AgentConfiguration, one value per
    /// ConfigurationData property. The constructor loads it and Commit carries out the
    /// ExecutionMode.
    /// </summary>
    public sealed class MainDataModel
    {
        /// <summary>
        /// The constructor reads this key under HKEY_LOCAL_MACHINE, Commit writes it and
        /// Unconfigure deletes it.
        /// </summary>
        private const string ConfigurationKey = @"SOFTWARE\AgentConfiguration";
        /// <summary>
        /// Delete and add use this one name, so the delete before each add removes the rule an
        /// earlier run added instead of leaving two.
        /// </summary>
        private const string FirewallRuleName = "name=\"Broker Agent\"";
        private const string DeleteFirewallRule = "advfirewall firewall delete rule " + FirewallRuleName;
        private readonly ILogger _logger;

        public MainDataModel(ILogger logger)
        {
            _logger = logger;
            // OpenSubKey gives null when nothing is stored, and key?. then turns every read into
            // its default: empty strings, port 80 and a closed firewall port.
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(ConfigurationKey))
            {
                // The two numbers are read back as ints because Commit stores them as DWord. Any
                // nonzero DWord turns the flag on, for example 1 reads as true.
                ConfigurationData = new ConfigurationData
                {
                    FarmGuid = (string)(key?.GetValue(nameof(ConfigurationData.FarmGuid)) ?? ""),
                    ControllerNames = (string)(key?.GetValue(nameof(ConfigurationData.ControllerNames)) ?? ""),
                    ProxyConfig = (string)(key?.GetValue(nameof(ConfigurationData.ProxyConfig)) ?? ""),
                    WcfPort = (int)(key?.GetValue(nameof(ConfigurationData.WcfPort)) ?? 80),
                    EnableBrokerFirewallPorts = (int)(key?.GetValue(nameof(ConfigurationData.EnableBrokerFirewallPorts)) ?? 0) != 0
                };
            }
        }

        public static void VerifyCurrentUserIsAnAdministrator()
        {
            var principal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
            if (!principal.IsInRole(WindowsBuiltInRole.Administrator))
            {
                throw new UnauthorizedAccessException("This program must be run by an administrator.");
            }
        }

        public ExecutionMode ExecutionMode { get; set; }
        public bool IsCommandLineExecution { get; set; }
        public ConfigurationData ConfigurationData { get; }
        /// <summary>
        /// Set only after the chosen case finishes without throwing, so it stays false when any
        /// registry or netsh step throws.
        /// </summary>
        public bool CommitSuccessful { get; private set; }

        public void Commit()
        {
            using (_logger.LogFunction(GetType().Name, "Commit"))
            {
                switch (ExecutionMode)
                {
                    case ExecutionMode.Configure:
                    case ExecutionMode.Reconfigure:
                    case ExecutionMode.Upgrade:
                        // All five values are written, including those loaded and left unchanged.
                        // This is how Reconfigure without a port keeps the stored port and Upgrade
                        // rewrites what was stored.
                        using (RegistryKey key = Registry.LocalMachine.CreateSubKey(ConfigurationKey))
                        {
                            key.SetValue(nameof(ConfigurationData.FarmGuid), ConfigurationData.FarmGuid);
                            key.SetValue(nameof(ConfigurationData.ControllerNames), ConfigurationData.ControllerNames);
                            key.SetValue(nameof(ConfigurationData.ProxyConfig), ConfigurationData.ProxyConfig);
                            key.SetValue(nameof(ConfigurationData.WcfPort), ConfigurationData.WcfPort, RegistryValueKind.DWord);
                            key.SetValue(nameof(ConfigurationData.EnableBrokerFirewallPorts), ConfigurationData.EnableBrokerFirewallPorts ? 1 : 0, RegistryValueKind.DWord);
                        }
                        // netsh fails when there is no rule to delete, so only adding must succeed.
                        RunNetsh(DeleteFirewallRule, mustSucceed: false);
                        // With the flag off only the delete runs, which closes the port. With it
                        // on, the rule is added again for the current WcfPort, for example
                        // localport=8080.
                        if (ConfigurationData.EnableBrokerFirewallPorts)
                        {
                            // The registry values are already written when this throws.
                            RunNetsh($"advfirewall firewall add rule {FirewallRuleName} dir=in action=allow protocol=TCP localport={ConfigurationData.WcfPort}", mustSucceed: true);
                        }
                        break;

                    case ExecutionMode.DumpConfiguration:
                        // Each property prints as Name: value, for example WcfPort: 8080 or
                        // EnableBrokerFirewallPorts: True. An empty string leaves nothing after
                        // the colon.
                        foreach (PropertyInfo property in typeof(ConfigurationData).GetProperties())
                        {
                            string line = $"{property.Name}: {property.GetValue(ConfigurationData)}";
                            _logger.WriteLine(line);
                            if (IsCommandLineExecution)
                            {
                                Console.WriteLine(line);
                            }
                        }
                        break;

                    case ExecutionMode.Unconfigure:
                        // Passing false makes a missing key no error, and the next load then sees
                        // only defaults.
                        Registry.LocalMachine.DeleteSubKeyTree(ConfigurationKey, false);
                        RunNetsh(DeleteFirewallRule, mustSucceed: false);
                        break;
                }
                CommitSuccessful = true;
            }
        }

        /// <summary>
        /// Runs the firewall's netsh from the PATH and logs the command and what it printed.
        /// </summary>
        private void RunNetsh(string arguments, bool mustSucceed)
        {
            // Without shell execution the bare name netsh is looked up through PATH, which lets
            // the tests put their own netsh first.
            var startInfo = new ProcessStartInfo("netsh", arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (Process process = Process.Start(startInfo))
            {
                // Both streams are read to the end before WaitForExit, and ExitCode is read only
                // after it.
                string output = (process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd()).Trim();
                process.WaitForExit();
                _logger.WriteLine($"netsh {arguments}");
                _logger.WriteLine($"{output} (exit code {process.ExitCode})");
                if (mustSucceed && process.ExitCode != 0)
                {
                    throw new InvalidOperationException($"netsh {arguments} failed: {output}");
                }
            }
        }
    }
}
