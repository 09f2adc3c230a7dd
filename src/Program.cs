/*
 * Entry point of the console tool: it prints a header, requires an administrator, builds the Unity
 * container, parses the command line and runs the requested operation. Parse has to run before the
 * Program constructor, because that constructor resolves the ILogger that Parse registers. Run
 * allows one instance at a time, turns the outcome into Environment.ExitCode and echoes it to the
 * log and the console. ProcessCommandLine fills the data model from the options, optionally asks
 * for confirmation and commits. Exceptions that reach Main set exit code -3, and the finally block
 * releases the instance lock and the container.
 */
using Citrix.Agent.Tools;
using Citrix.Agent.Tools.AgentConfiguration;
using Citrix.Agent.Tools.AgentConfiguration.Logging;
using Unity;
using System;
using System.Globalization;
using System.Reflection;

namespace AgentConfigurationConsole
{
    public sealed class Program
    {
        private static void Main(string[] args)
        {
            IUnityContainer container = null;
            try
            {
                // No logger exists yet, so the header goes to the console only.
                ShowAboutHeader(logger: null);
                MainDataModel.VerifyCurrentUserIsAnAdministrator();

                // Created after the administrator check, so a failed check leaves container null
                // and the finally block skips Dispose.
                container = new UnityContainer();
                container.RegisterCoreComponents();

                // Unity supplies the container itself to the CommandLine constructor.
                var commandLine = container.Resolve<CommandLine>();
                ILogger logger = commandLine.Parse(args);
                // The second call writes the fuller header into the new log file.
                ShowAboutHeader(logger);

                var program = new Program(container, commandLine);
                program.Run();

            }
            catch (Exception ex)
            {
                WriteException(ex);
                // Reached for exceptions that escape to Main, such as a failed administrator check
                // or a parse error.
                System.Environment.ExitCode = -3;
            }
            finally
            {
                // Called even when IsFirstInstance was never reached.
                SingleApplicationInstance.ReleaseInstance();
                container?.Dispose();
            }
        }

        private readonly IUnityContainer _container;
        private readonly CommandLine _commandLine;
        private readonly ILogger _logger;

        internal Program(IUnityContainer container, CommandLine commandLine)
        {
            _container = container;
            _commandLine = commandLine;
            // Relies on CommandLine.Parse having registered the logger instance.
            _logger = container.Resolve<ILogger>();
        }
        
        private void Run()
        {
            using (_logger.LogFunction(GetType().Name, "Run"))
            {
                ExitCode exitCode;
                // A second concurrent run does no work and reports AlreadyRunning.
                if (SingleApplicationInstance.IsFirstInstance())
                {
                    try
                    {
                        exitCode = ProcessCommandLine();
                    }
                    catch (Exception ex)
                    {
                        _logger.LogException(ex);
                        Console.WriteLine(ex.ToString());
                        // In practice this only sees errors from showing help. Errors from
                        // validation and commit are caught inside ProcessCommandLine and mapped to
                        // InvalidCommandLineOptions and CommitFailed.
                        exitCode = ExitCode.InvalidCommandLineOptions;
                    }
                }
                else
                {
                    exitCode = ExitCode.AlreadyRunning;
                }

                // The numeric value of the enum becomes the process exit code.
                Environment.ExitCode = (int)exitCode;

                _logger.WriteLine();
                _logger.WriteLine(Strings.ExitCode(exitCode.ToString()));
                Console.WriteLine();
                Console.WriteLine(Strings.ExitCode(exitCode.ToString()));

                // Pausing after the exit code is printed lets the user read it before the window
                // closes.
                if (_commandLine.Pause)
                {
                    Pause();
                }
            }
        }

        private ExitCode ProcessCommandLine()
        {
            using (var logger = _logger.LogFunction<ExitCode>(GetType().Name, "ProcessCommandLine"))
            {
                // Help ends processing before any validation, so the other options are ignored and
                // the result is Success.
                if (_commandLine.NeedsHelp)
                {
                    _commandLine.ShowHelp();
                    logger.ReturnValue = ExitCode.Success;
                    return logger.ReturnValue;
                }

                try
                {
                    var dataModel = _container.Resolve<MainDataModel>();
                    _commandLine.UpdateDataModel(dataModel);

                    var shouldCommit = true;
                    if (_commandLine.Confirm)
                    {
                        Console.WriteLine();
                        Console.WriteLine(Strings.Confirm);
                        ConsoleKeyInfo keyInfo;
                        // Reads keys without echo. Only Y or N ends the loop, and every other key
                        // is ignored; for example, pressing A and then N leaves shouldCommit
                        // false.
                        do
                        {
                            keyInfo = Console.ReadKey(true);
                            if (keyInfo.Key == ConsoleKey.Y)
                            {
                                Console.WriteLine(Strings.Confirm_Yes);
                                break;
                            }
                        } while (keyInfo.Key != ConsoleKey.N);

                        shouldCommit = (keyInfo.Key == ConsoleKey.Y);
                    }

                    // When the user declines, Commit is skipped and the exit code follows whatever
                    // CommitSuccessful already holds.
                    if (shouldCommit)
                        dataModel.Commit();
                    return dataModel.CommitSuccessful ? ExitCode.Success : ExitCode.CommitFailed;
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex.Message);
                    _logger.LogError(ex.StackTrace);

                    WriteException(ex);
                    // Parameter errors from UpdateDataModel map to InvalidCommandLineOptions; any
                    // other failure here, including one from Resolve or Commit, maps to
                    // CommitFailed.
                    return ex is InvalidParamUsageException ? ExitCode.InvalidCommandLineOptions : ExitCode.CommitFailed;
                }
            }
        }

        private static void ShowAboutHeader(ILogger logger)
        {
            DateTime currentTime = DateTime.Now;
            string currentYear = currentTime.Year.ToString(CultureInfo.CurrentCulture);
            if (logger != null)
            {
                logger.WriteLine(Strings.ProductHeaderName(Assembly.GetExecutingAssembly().GetName().Version.ToString()));
                logger.WriteLine(Strings.CopyrightNotice(currentYear));
                logger.WriteLine();

                logger.WriteLine(Strings.ProgramStartTime(DateTime.Now.ToString(CultureInfo.CurrentCulture)));
                logger.WriteLine();

                logger.WriteLine(Strings.CommandLineValues(Environment.CommandLine));
                logger.WriteLine();
            }
            else
            {
                Console.WriteLine(Strings.ProductHeaderName(Assembly.GetExecutingAssembly().GetName().Version.ToString()));
                Console.WriteLine(Strings.CopyrightNotice(currentYear));
            }
        }

        private static void Pause()
        {
            Console.WriteLine();
            Console.WriteLine("Paused - Press any key to exit application.");
            Console.ReadKey(true);
        }

        /// <summary>
        /// Shows only the message on the console; ProcessCommandLine logs the stack trace
        /// separately.
        /// </summary>
        private static void WriteException(Exception e)
        {
            Console.WriteLine();
            Console.WriteLine(Strings.Exception(e.Message));
        }
    }
}
