/*
 * Turns the console arguments into option values and then into settings on a MainDataModel. The
 * constructor registers each option with a callback that stores its value in a property. Parse
 * runs those callbacks, builds the file logger from the log file option and registers it in the
 * Unity container, so Parse has to come before UpdateDataModel, which writes through that logger.
 * UpdateDataModel picks the execution mode and then either copies the configuration options into
 * the model or checks that none of them were given. Options that don't fit the mode throw
 * InvalidParamUsageException, or with NotStrict only print and log a warning.
 */
using Citrix.Agent.Tools;
using Citrix.Agent.Tools.AgentConfiguration;
using Citrix.Agent.Tools.AgentConfiguration.Logging;
using Citrix.Fma.Sdk.Utilities;
using Unity;
using System;
using System.Linq.Expressions;
using System.Net;

namespace AgentConfigurationConsole
{
    internal sealed class CommandLine
    {
        /// <summary>
        /// Held so Parse can register the logger it builds; Program resolves ILogger from this same
        /// container afterwards.
        /// </summary>
        private readonly IUnityContainer _container;
        private CommandLineOptions _options;
        private ILogger _logger;

        public CommandLine(IUnityContainer container)
        {
            _container = container;
            // Flag options set their property to true when present, and typed options hand the
            // parsed value to their lambda. A property whose option is absent keeps its default
            // (null or false), and later code reads that default as not given. PRINT_CONFIG is the
            // one option registered without usage text.
            _options = new CommandLineOptions { AllowCombinedArguments = true }
                .Add("?|Help", () => NeedsHelp = true, Strings.UsageTextHelp)
                .Add("NotStrict", () => NotStrict = true, Strings.UsageTextNotStrict)
                .Add("Confirm", () => Confirm = true, Strings.UsageTextConfirm)
                .Add("Pause", () => Pause = true, Strings.UsageTextPause)
                .Add<string>("LogFilename|Log", "file", (file) => LogFilename = file, Strings.UsageTextLogFile)
                .Add<string>("ExecutionMode", "mode", (mode) => OperationMode = mode, Strings.UsageTextExecutionMode)
                .Add<string>("SITE_GUID", "FarmGuid", (farm) => FarmGuid = farm, Strings.UsageTextFarmGuid)
                .Add<string>("CONTROLLERS", "contollers", (controllers) => ControllerNames = controllers, Strings.UsageTextControllers)
                .Add<int>("PORTNUMBER", "port", (port) => WcfPortNumber = port, Strings.UsageTextWcfPortNumber)
                .Add<bool>("ENABLE_FIREWALL_PORT", "enabled", (enabled) => EnableBrokerPorts = enabled, Strings.UsageTextFirewall)
                .Add("PRINT_CONFIG", () => PrintConfig = true)
                .Add<string>("PROXY_CONFIG", "ProxyConfig", (proxyConfig) => ProxyConfig = proxyConfig, Strings.UsageTextProxyConfig);
        }

        /// <summary>
        /// Must run once before UpdateDataModel, because _logger stays null until here. LogFilename
        /// is read only after parsing so a LogFilename or Log option takes effect; when it is
        /// absent, LoggerBuilder picks a default path.
        /// </summary>
        public ILogger Parse(string[] args)
        {
            _options.Parse(args);
            _logger = LoggerBuilder.Create(LogFilename);
            _container.RegisterInstance(_logger);
            return _logger;
        }

        public bool NeedsHelp { get; private set; }
        public bool Pause { get; private set; }
        public bool Confirm { get; private set; }
        public bool NotStrict { get; private set; }

        private string OperationMode { get; set; }
        private string FarmGuid { get; set; }
        private string ControllerNames { get; set; }
        /// <summary>
        /// Nullable so SetWcfPort can tell an omitted port from one given as 0.
        /// </summary>
        private int? WcfPortNumber { get; set; }
        private bool EnableBrokerPorts { get; set; }
        private bool PrintConfig { get; set; }
        private string ProxyConfig { get; set; }
        public string LogFilename { get; private set; }

        public void UpdateDataModel(MainDataModel dataModel)
        {
            using (_logger.LogFunction(GetType().Name, "UpdateDataModel"))
            {
                // An absent or unrecognized ExecutionMode value yields Configure, so a command
                // line without it configures.
                dataModel.ExecutionMode = GetOptionalExecutionMode();

                dataModel.IsCommandLineExecution = true;
                // GetOptionalExecutionMode returns only these five modes, so every run goes
                // through one of the two branches.
                switch (dataModel.ExecutionMode)
                {
                    case ExecutionMode.Configure:
                    case ExecutionMode.Reconfigure:
                        CheckParams(dataModel);
                        break;

                    case ExecutionMode.DumpConfiguration:
                    case ExecutionMode.Unconfigure:
                    case ExecutionMode.Upgrade:
                        SetUpgradeParams();
                        break;
                }
            }
        }

        /// <summary>
        /// Used for modes that take no site settings: the site GUID, controllers, firewall flag and
        /// port must all keep their defaults. EnableBrokerPorts is a plain bool, so
        /// ENABLE_FIREWALL_PORT given as false passes this check, while true is reported.
        /// </summary>
        private void SetUpgradeParams()
        {
            ShouldNotBeDefined(() => FarmGuid);
            ShouldNotBeDefined(() => ControllerNames);
            ShouldNotBeDefined(() => EnableBrokerPorts);
            ShouldNotBeDefined(() => WcfPortNumber);
        }

        private void CheckParams(MainDataModel model)
        {
            // PRINT_CONFIG is accepted only in the other modes.
            ShouldNotBeDefined(() => this.PrintConfig);

            // Empty strings count as not given here. With NotStrict only a warning is written, and
            // both values still go into the model below.
            if (!string.IsNullOrEmpty(FarmGuid) && !string.IsNullOrEmpty(ControllerNames))
            {
                if (NotStrict)
                {
                    Console.WriteLine(Strings.Param_BothFarmGuidandControllerNamesSpecified);
                    _logger.LogWarning(Strings.Param_BothFarmGuidandControllerNamesSpecified);
                }
                else
                {
                    var ex = new InvalidParamUsageException("SITE_GUID", Strings.Param_BothFarmGuidandControllerNamesSpecified);
                    _logger.LogException(ex);
                    throw ex;
                }
            }

            // A missing string becomes an empty string rather than null in ConfigurationData.
            model.ConfigurationData.FarmGuid = GetOptionParam(() => FarmGuid);

            model.ConfigurationData.ControllerNames = GetOptionParam(() => ControllerNames);

            // The bool property is lifted to bool?, so it is never null; its own value, false when
            // the option was absent, is what gets stored.
            model.ConfigurationData.EnableBrokerFirewallPorts = GetOptionParam(() => EnableBrokerPorts, false);

            model.ConfigurationData.ProxyConfig = GetOptionParam(() => ProxyConfig, "");
            // Runs last, so an invalid port throws only after the other settings have been copied
            // into the model.
            SetWcfPort(model);
        }

        private void SetWcfPort(MainDataModel model)
        {
            using (_logger.LogFunction(GetType().Name, "SetWcfPort"))
            {
                // An omitted port leaves ConfigurationData.WcfPort as it was.
                if (WcfPortNumber != null)
                {
                    int wcfPortNumber = GetOptionParam(() => WcfPortNumber);

                    // Accepts 1 to 65535. 0 is rejected.
                    if (wcfPortNumber > 0 && wcfPortNumber <= IPEndPoint.MaxPort) // Make sure it's in port range
                    {
                        model.ConfigurationData.WcfPort = wcfPortNumber;
                    }
                    else
                    {
                        // For example, PORTNUMBER -1 or 70000 ends here with the bad value in the
                        // message, and ProcessCommandLine maps the exception to
                        // InvalidCommandLineOptions.
                        var ex = new InvalidParamUsageException("PORTNUMBER", Strings.Param_PORTNUMBER(wcfPortNumber));
                        _logger.LogException(ex);
                        throw ex;
                    }
                }
            }
        }

        private ExecutionMode GetOptionalExecutionMode()
        {
            using (var logger = _logger.LogFunction<ExecutionMode>(GetType().Name, "GetOptionalExecutionMode"))
            {
                // The switch below has no default case, so any unmatched string keeps this
                // Configure value.
                ExecutionMode executionMode = ExecutionMode.Configure;

                // GetOptionParam turns a null option into an empty string, so ToLowerInvariant
                // never sees null. Lowering makes the match case-insensitive: DumpConfiguration
                // becomes dumpconfiguration.
                string mode = GetOptionParam(() => OperationMode).ToLowerInvariant();
                switch (mode)
                {
                    case "configure":
                        executionMode = ExecutionMode.Configure;
                        break;

                    case "reconfigure":
                        executionMode = ExecutionMode.Reconfigure;
                        break;

                    case "dumpconfiguration":
                        executionMode = ExecutionMode.DumpConfiguration;
                        break;

                    case "upgrade":
                        executionMode = ExecutionMode.Upgrade;
                        break;

                    case "unconfigure":
                        executionMode = ExecutionMode.Unconfigure;
                        break;
                }

                logger.ReturnValue = executionMode;
                return executionMode;
            }
        }

        private static string GetOptionParam(Func<string> func) => GetOptionParam(func, string.Empty);

        /// <summary>
        /// Null and empty both yield defaultValue; any other text is returned unchanged.
        /// </summary>
        private static string GetOptionParam(Func<string> func, string defaultValue)
        {
            var result = func();
            return !string.IsNullOrEmpty(result) ? result : defaultValue;
        }

        private static T GetOptionParam<T>(Func<T?> func) where T : struct => GetOptionParam(func, default(T));

        /// <summary>
        /// Unwraps a nullable option, substituting defaultValue when it is null; the one-argument
        /// overload passes default(T), for example 0 for int.
        /// </summary>
        private static T GetOptionParam<T>(Func<T?> func, T defaultValue) where T : struct
        {
            var result = func();
            return result != null ? result.Value : defaultValue;
        }

        /// <summary>
        /// The property arrives as an expression tree so it can be both evaluated and named in the
        /// message. Defined means different from default(T): null for strings and int?, false for
        /// bool.
        /// </summary>
        private void ShouldNotBeDefined<T>(Expression<Func<T>> expr)
        {
            // object.Equals handles null on either side, so an unset string compares equal to
            // default(string).
            if (!object.Equals(expr.Compile()(), default(T)))
            {
                var paramName = TypeInspection.NameOf(expr);
                var message = Strings.ShouldNotBeDefined(paramName);
                // NotStrict turns the violation into a console line plus a log warning and lets
                // processing continue.
                if (NotStrict)
                {
                    Console.WriteLine(message);
                    _logger.LogWarning(message);
                }
                else
                {
                    var ex = new InvalidParamUsageException(paramName, message);
                    _logger.LogException(ex);
                    throw ex;
                }
            }
        }

        /// <summary>
        /// Prints the usage text built from the registered options, followed by a fixed list of
        /// return codes.
        /// </summary>
        public void ShowHelp()
        {
            Console.WriteLine(_options.UsageText());
            Console.WriteLine();
            Console.WriteLine("Return Codes:");
            Console.WriteLine();
            Console.WriteLine("0 - Success");
            Console.WriteLine("1 - Invalid Command-line options");
            Console.WriteLine("2 - Commit Failed");
        }
    }
}
