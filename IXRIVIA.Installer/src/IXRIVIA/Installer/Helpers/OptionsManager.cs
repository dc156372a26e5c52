/*
 * Settles the installer's Options from either a JSON file in the current directory or command-line
 * arguments, then decides whether to ask the user through OptionsForm. If the file exists, it
 * wins, and the arguments are still scanned for the quiet and no-restart flags. If there is no
 * file, the command-line parser fills Options and reports help requests and errors. Quiet flags,
 * defaults and the no-restart flag are then laid over the result, and a final validation pass
 * runs. SettleOptions returns false to stop the install, and true when Options is ready to use.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using CommandLine;
using CommandLine.Text;
using IXRIVIA.Installer.Helpers;
using System.Windows.Forms;
using IXRIVIA.Installer.CLI;

namespace IXRIVIA.Installer.Helpers
{
    class OptionsManager
    {
            /// <summary>
            /// The raw arguments as received, given unchanged to the command-line parser.
            /// </summary>
            private readonly string[] _args;
            private readonly ILogger _logger;

            public OptionsManager(string[] args)
            {
                _args = args;
                _logger = LogManager.Factory.CreateLogger<OptionsManager>();
            }

            /// <summary>
            /// Filled in during SettleOptions. It can stay null or be only half settled when
            /// SettleOptions returns false.
            /// </summary>
            public Options Options { get; private set; }

            /// <summary>
            /// Returns false after a config file read failure, a help request, parse errors, a
            /// cancel in the dialog or validation errors. Otherwise returns true.
            /// </summary>
            public bool SettleOptions()
            {
                // Set only by the command-line path. The JSON path leaves it false.
                bool parseError = false;
                List<string> parseErrors = new List<string>();

                // The arguments are joined with spaces and split again through SplitQuoted. The
                // flag checks below compare whole tokens exactly and case-sensitively, so "/Q"
                // does not count as quiet.
                string[] args = string.Join(" ", _args).SplitQuoted(' ');
                bool quietRequested = args.Any(arg => arg == "/q" || arg == "/S" || arg == "/qn" || arg == "/quiet");
                bool noRestart = args.Any(arg => arg == "/norestart");
                // Any "--" argument counts as a modifier and later stops the quiet-only defaults.
                bool hasModifiers = args.Any(arg => arg.StartsWith("--"));

                // Looked up in the process's current working directory, not beside the executable.
                var jsonFile = Path.Combine(Directory.GetCurrentDirectory(), "IXRIVIA.Installer.config.json");
                if (File.Exists(jsonFile))
                {
                    _logger.LogDebug($"attempting to read configuration file {jsonFile}");
                    try
                    {
                        // if the configuration file exists, we will use it
                        // this is to support the old installer behavior
                        // and to support the new installer behavior
                        string fileContents = File.ReadAllText(jsonFile);
                        // A file that is present but broken, or whose content is the JSON literal
                        // null, fails here, and the install stops with false.
                        Options = JsonConvert.DeserializeObject<Options>(fileContents);

                        if (Options is null)
                        {
                            throw new InvalidOperationException("configuration file deserialized to a null object");
                        }

                        // emulate the old auto run behavior
                        Options.AutoRun = true; // this is a flag to indicate that the user has selected the options
                    }
                    catch (Exception ex)
                    {
                        // The exception is only logged, and the caller gets false.
                        _logger.LogError(ex, "failed to read configuration file");
                        return false;
                    }
                }
                else
                {
                    _logger.LogDebug($"no configuration file found at {jsonFile}; parsing CLI arguments");
                    Parser parser = new Parser(with => {
                        // With no help writer the library prints nothing, so help and error text
                        // reach the user only through the logger.
                        with.HelpWriter = null; // we handle the help text ourselves
                        with.AutoVersion = false; // we handle the versioning ourselves
                    });
                    var helpRequested = false;
                    // The parser is given the raw _args, not the re-split tokens used for the flag
                    // checks.
                    var parserResult = parser.ParseArguments<Options>(_args);
                    // On success the parsed object becomes Options. On failure Options keeps its
                    // earlier value, which is null on a first call.
                    parserResult.WithParsed(parsedOptions => Options = parsedOptions)
                        .WithNotParsed(errs => {

                            // Handle errors
                            // * HelpRequestedError
                            // * MissingValueOptionError
                            // * UnknownOptionError

                            parseErrors.Add("Failed to parse command line options:");
                            foreach (var e in errs)
                            {
                                switch (e)
                                {
                                    case MissingValueOptionError missingValueError:
                                        parseErrors.Add($@"	- mandatory command line option `{missingValueError.NameInfo.LongName}` missing");
                                        break;
                                    case UnknownOptionError unknownOptionError:
                                        parseErrors.Add($@"	- unknown option `{unknownOptionError.Token}` present");
                                        break;
                                    // A help request is reported as a parse error too, so
                                    // parseError also becomes true below.
                                    case HelpRequestedError _:
                                        // this is the error type reported when the
                                        // user requests help from the command line
                                        // display help message
                                        var helpText = HelpText.AutoBuild(parserResult, 80);
                                        _logger.LogInformation(helpText.ToString());
                                        helpRequested = true; // indicate that help was requested, hence, we should exit
                                        break;
                                    default:
                                        parseErrors.Add($@"	- unknown {e.GetType().Name} occurred while parsing option: {e}");
                                        break;
                                }
                                // Every kind of error sets the flag, including a help request.
                                parseError = true;

                            }
                        }
                    );
                    // Returning here keeps a help request from also being logged as invalid
                    // options.
                    if (helpRequested)
                    {
                        // if the user requested help, we do not proceed with the installation
                        return false;
                    }
                }

                // A null Options makes the null-conditional yield null, which is not equal to
                // true, so failed parsing with no Options ends here with false.
                if (parseError && Options?.OptionsActive() != true) // this should also eliminate the 'help requested' scenario
                {
                    _logger.LogError("Invalid command line options were provided.");
                    foreach (var error in parseErrors)
                    {
                        _logger.LogError(error);
                    }
                    _logger.LogError("Error parsing options.");

                    return false; // Exit with an error code
                }

                // whether the installer should proceed with the installation without user interaction
                Options.AutoRun = Options.AutoRun || Options.OptionsActive() || quietRequested || Options.UseDefaults;

                // if we are not running in auto mode, we need to prompt the user for the options
                if (!Options.AutoRun)
                {

                    // The form is shown only when AutoRun stays false: no config file, no active
                    // options, no quiet flag and UseDefaults off.
                    _logger.LogDebug($"presenting UI to solicit end-user option selection");

                    // Application.Run blocks until the form closes. The form writes into this same
                    // Options instance, so the later steps see the user's choices.
                    OptionsForm optionsForm = new OptionsForm(Options);
                    Application.Run(optionsForm);

                    // Closing the window without pressing INSTALL also counts as a cancel.
                    if (optionsForm.IsCancelled())
                    {

                        _logger.LogDebug($"user cancelled the installation");

                        return false;
                    }

                }

                // Quiet flags force a run with no UI that exits after installing, whatever the
                // config file or parsed options say.
                if (quietRequested)
                {
                    // /quiet and /S are synonymous with the argument flags passed by other applications
                    Options.NoUI = true;
                    Options.QuitAfterInstall = true;
                }

                // Defaults apply with UseDefaults, or with a quiet flag and no "--" arguments. For
                // example, "/S" alone gets defaults, but "/S --anything" does not. Each default
                // fills only a value that is still empty.
                if (Options.UseDefaults || (quietRequested && !hasModifiers))
                {
                    // apply defaults

                    if (string.IsNullOrEmpty(Options.CreateAdminUser))
                    {
                        Options.CreateAdminUser = "IXRIVIA";
                    }

                    // A default password is chosen only when no explicit password was given and
                    // the secure-password mode is off.
                    if (string.IsNullOrEmpty(Options.CreateAdminUserPassword) && !Options.CreateAdminUserUseSecurePassword)
                    {
                        Options.CreateAdminUserUseDefaultPassword = true;
                    }

                    if (string.IsNullOrEmpty(Options.CreateUser))
                    {
                        Options.CreateUser = "DigitalSignage";
                    }

                    if (string.IsNullOrEmpty(Options.CreateUserPassword) && !Options.CreateUserUseSecurePassword)
                    {
                        Options.CreateUserUseDefaultPassword = true;
                    }

                    if (string.IsNullOrEmpty(Options.AutoLoginUser))
                    {
                        // The auto-login account follows the created user, which the step above
                        // has just filled.
                        Options.AutoLoginUser = Options.CreateUser ?? "DigitalSignage";
                    }

                    if (string.IsNullOrEmpty(Options.AutoLoginPassword) && !Options.AutoLoginUseSecurePassword)
                    {
                        // The auto-login account takes the created user's password settings as a
                        // whole: explicit password, default flag and secure flag.
                        Options.AutoLoginPassword = Options.CreateUserPassword;
                        Options.AutoLoginUseDefaultPassword = Options.CreateUserUseDefaultPassword;
                        Options.AutoLoginUseSecurePassword = Options.CreateUserUseSecurePassword;
                    }

                    // A null or empty list both become the single default account.
                    if (Options.DedicatedUsers == null || Options.DedicatedUsers.Count() < 1)
                    {
                        Options.DedicatedUsers = new[] { "DigitalSignage" };
                    }

                    if (Options.SignageUsers == null || Options.SignageUsers.Count() < 1)
                    {
                        Options.SignageUsers = new[] { "DigitalSignage" };
                    }
                }

                if (noRestart)
                {
                    // The no-restart flag is applied last, after the file or parser values, so it
                    // overrides them.
                    Options.NoRestart = true;
                }

                // Validation runs after every default and override, so it checks the final
                // combination. Any single error stops the install.
                var setOptionErrors = Options.GetOptionErrors();
                if (setOptionErrors.Count() > 0)
                {
                    _logger.LogError("invalid command line argument were provided:");
                    foreach (var optionError in setOptionErrors)
                    {
                        _logger.LogError("\t - " + optionError);
                    }
                    return false;
                }

                return true;

            }


    }

}
