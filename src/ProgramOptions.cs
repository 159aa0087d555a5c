/*
 * Reads the command line through the base reader into a map of raw option values and a list of
 * bare arguments, then turns them into typed settings for the rest of the program. When an options
 * file is named, its contents are parsed into fresh collections and the command-line entries are
 * merged in after, so file values win wherever both set the same key. ValidateAndProcess then
 * rejects unknown option names, collects PROPERTY=value arguments and converts each option in a
 * fixed order; every step runs only while ErrorText is still null, so the first failure stops the
 * rest. The static constructor fills the lookup tables that this conversion depends on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using log4net.Core;
using NDesk.Options;
using Garletor.Tools.Chainer.Customisation;
using Garletor.Tools.Common;
using static Garletor.Tools.Msi.API;

namespace Garletor.Tools.Chainer
{
    #region class ProgramOptions

    /// <summary>
    /// Encapsulates the command line options and gives access to
    /// the params derived from command line reading.
    /// </summary>
    internal class ProgramOptions : GenericCommandLineReader
    {
        #region fields

        /// <summary>List of valid options names. Should be lower case</summary>
        private static readonly string[] validOptions =
        {
            "task",
            "suite",
            "options",
            "responses",
            "uilevel",
            "logdir",
            "loglevel",
            "msilogoptions",
            "noconsole",
            "confirm"
        };

        /// <summary>Log levels indexed by number, from off to all</summary>
        private static readonly Level[] logLevelNumbers = { Level.Off, Level.Fatal, Level.Error, Level.Warn, Level.Info, Level.Debug, Level.All };

        /// <summary>Maps MSI log flag chars onto flags</summary>
        private static readonly IDictionary<char, LogMode> MSILogFlagChars = new Dictionary<char, LogMode>();

        /// <summary>Default directory for output log files</summary>
        private static readonly PathString DefaultLogDir;
            
        /// <summary>Suite file path</summary>
        private PathString suitePath;

        /// <summary>Response file path</summary>
        private PathString responsePath;

        /// <summary>Operation to perform</summary>
        private Task.TaskOperation task;

        /// <summary>Directory for output log files, including report</summary>
        private PathString logDir = DefaultLogDir;

        /// <summary>User Interface Level</summary>
        private UserInterfaceLevel interfaceLevel = UserInterfaceLevel.All;

        /// <summary>Level at which logging is started</summary>
        private Level logLevel = Level.Warn;

        /// <summary>MSI logging mode</summary>
        private LogMode MSILogFlags = LogMode.verbose;

        /// <summary>confirm</summary>
        private bool confirm;

        /// <summary>List of public property assignments</summary>
        private readonly IDictionary<string, string> properties = new Dictionary<string, string>();

        /// <summary>Maps user interface level strings onto UserInterfaceLevel values</summary>
        private static readonly IDictionary<string, UserInterfaceLevel> userInterfaceLevelNames = new Dictionary<string, UserInterfaceLevel>();

        /// <summary> Maps log level names onto Log4Net.Level values</summary>
        private static readonly IDictionary<string, Level> logLevelNames = new Dictionary<string, Level>();

        // List of error reports
        private const string REPORT_FLAGS_1_WITH_N_ONLY = "MSI log mode flag '1' includes all messages and only make sense in combination with flag 'n'.";
        private const string REPORT_FLAGS_V_WITH_X_N_ONLY = "MSI log mode flag 'v' includes all messages except extra debug and only makes sense with flags 'n' and/or 'x'.";
        private const string REPORT_FLAGS_0_ONLY = "MSI log mode flag '0' means no logging and makes no sense in combination with other flags.";
        private const string REPORT_N_NEEDS_MORE = "MSI log mode flag 'n' only has meaning when combined with other flags.";
        private const string REPORT_NO_FLAGS = "You must specify some flags for the MSI log mode.";
        /// <summary>
        /// The {0} slot receives the single offending character from the parse loop in
        /// ParseMSILogMode.
        /// </summary>
        private const string REPORT_NO_SUCH_FLAG = "{0} is not an MSI log mode flag.";
        /// <summary>
        /// For the path reports, {0} is the raw option value; when that value is null,
        /// string.Format renders it as an empty string, giving ''.
        /// </summary>
        private const string REPORT_BAD_SUITE_PATH = "'{0}' is not a valid path for the suite file.";
        private const string REPORT_BAD_RESPONSES_PATH = "'{0}' is not a valid path for the responses file.";
        private const string REPORT_BAD_OPTIONS_PATH = "'{0}' is not a valid path for the options file.";
        private const string REPORT_BAD_LOG_PATH = "'{0}' is not a valid path for the log directory.";
        private const string REPORT_BAD_UI_LEVEL = "'{0}' is not a valid user interface level.";
        private const string REPORT_BAD_LOG_LEVEL = "'{0}' is not a valid logging level.";
        private const string REPORT_BAD_MSILOGOPTIONS = "MSI log options argument should be a valid combination of the flags: voicewarmups01n.";
        private const string REPORT_VALUE_NOT_ALLOWED = "The {0} option should not have a value.";
        private const string REPORT_UNKNOWN_OPTION = "Unrecognised option '{0}'.";
        private const string REPORT_TOO_MANY_ARGUMENTS = "No arguments are allowed. Use options to specify input.";
        /// <summary>
        /// Used both when the task switch is absent and when its value is not one of the four
        /// accepted words.
        /// </summary>
        private const string REPORT_BAD_TASK = "The task switch must be present and set to either 'install', 'remove', 'repair' or 'removeorrepair'.";

        #endregion

        #region class c'tor inits

        /// <summary>
        /// Runs once, before the first instance is built, so the tables and DefaultLogDir are ready
        /// when the instance field initializer copies DefaultLogDir into logDir.
        /// </summary>
        static ProgramOptions()
        {
            // add all traditional MSI log mode flags
            MSILogFlagChars['v'] = LogMode.verbose;
            // Each character maps to one LogMode flag; ParseMSILogMode ORs the flags of every
            // character in the string, so "vn" becomes verbose | flushLines.
            MSILogFlagChars['o'] = LogMode.outOfDisk;
            MSILogFlagChars['i'] = LogMode.status;
            MSILogFlagChars['c'] = LogMode.commonData;
            MSILogFlagChars['e'] = LogMode.error;
            MSILogFlagChars['w'] = LogMode.nonFatalWarnings;
            MSILogFlagChars['a'] = LogMode.actionStart;
            MSILogFlagChars['r'] = LogMode.actionData;
            MSILogFlagChars['m'] = LogMode.fatalExit;
            MSILogFlagChars['u'] = LogMode.userRequests;
            MSILogFlagChars['p'] = LogMode.propertyDump;
            MSILogFlagChars['s'] = LogMode.filesInUse;
            MSILogFlagChars['x'] = LogMode.moreDebuggingInfo;
            // '0' maps to None, so OR-ing it would add nothing; ParseMSILogMode rejects '0'
            // whenever it appears with any other character.
            MSILogFlagChars['0'] = LogMode.None;
            MSILogFlagChars['1'] = LogMode.wholeLog;
            MSILogFlagChars['n'] = LogMode.flushLines;

            // user interface levels
            userInterfaceLevelNames["all"] = UserInterfaceLevel.All;
            // Keys are lowercase because ValidateAndProcess lowercases the -uilevel value before
            // looking it up.
            userInterfaceLevelNames["fatal"] = UserInterfaceLevel.FatalError;
            userInterfaceLevelNames["nonfatal"] = UserInterfaceLevel.NonFatal;
            userInterfaceLevelNames["progress"] = UserInterfaceLevel.Progress;
            userInterfaceLevelNames["outcome"] = UserInterfaceLevel.Outcome;
            userInterfaceLevelNames["none"] = UserInterfaceLevel.None;

            // log levels
            logLevelNames["all"] = Level.All;
            // Names are matched after lowercasing; numeric log levels bypass this table and index
            // logLevelNumbers instead.
            logLevelNames["debug"] = Level.Debug;
            logLevelNames["info"] = Level.Info;
            logLevelNames["warn"] = Level.Warn;
            logLevelNames["error"] = Level.Error;
            logLevelNames["fatal"] = Level.Fatal;
            logLevelNames["off"] = Level.Off;

            // The roaming application data folder is the log directory when no -logdir is given,
            // and it is also printed in the help text.
            DefaultLogDir = new FileSpy().SpecialFolderPath(FileSpy.SpecialFolder.ApplicationDataRoaming);
        }

        #endregion

        #region public methods

        /// <summary>
        /// The default suite path is Suite.xml beside the executing assembly; it stays unresolved
        /// until ValidateAndProcess resolves it when no -suite option was supplied.
        /// </summary>
        public ProgramOptions()
        {
            // Get my directory path and use it to derive the default suite file path.
            suitePath = new PathString(Assembly.GetExecutingAssembly().Location).Parent() / new PathString("Suite.xml");
        }

        protected override OptionSet OptionSet
        {
            get
            {
                // Starts from the base option set and adds this program's options; each handler
                // only stores the raw string under a lowercase key, leaving all checking to
                // ValidateAndProcess.
                OptionSet optionSet = base.OptionSet;
                // The trailing '=' in the prototype makes NDesk require a value after the switch.
                optionSet.Add("task=", "operation to perform (install|remove|repair), required", v => OptionMap["task"] = v);
                optionSet.Add("suite=", "suite config file. If not provided, path defaults to suite.xml", v => OptionMap["suite"] = v);
                optionSet.Add("options=", "option file", v => OptionMap["options"] = v);
                optionSet.Add("responses=", "response file", v => OptionMap["responses"] = v);
                optionSet.Add("uilevel=", "interface level (all|progress|nonfatal|outcome|fatal|none), default=all", v => OptionMap["uilevel"] = v);
                optionSet.Add("logdir=", $"directory path for logs, default={DefaultLogDir}", v => OptionMap["logdir"] = v);
                optionSet.Add("loglevel=", "logging level (all|debug|info|warn|error|fatal|off), default=warn", v => OptionMap["loglevel"] = v);
                optionSet.Add("msilogoptions=", "logging flags for MSIs (voicewarmups0x1n), default=v", v => OptionMap["msilogoptions"] = v);
                optionSet.Add("confirm", "confirm prompt before performing the operation", v =>
                {
                    // A switch without '=' gets a non-null value when enabled and null when turned
                    // off with a trailing '-', so only an enabled switch is recorded.
                    if (v != null)
                    {
                        // The key is stored with a null value: presence alone means the switch was
                        // set, and ValidateAndProcess rejects a non-null value.
                        OptionMap["confirm"] = null;
                    }
                });
                // Recorded like confirm so that the name passes the unknown-option check;
                // ValidateAndProcess does not convert it into a setting.
                optionSet.Add("noconsole", string.Empty, v =>
                {
                    if (v != null)
                    {
                        OptionMap["noconsole"] = null;
                    }
                });
                return optionSet;
            }
        }

        /// <summary>
        /// The help text is built on each read, so ProgramName and DefaultLogDir are taken at the
        /// moment it is shown.
        /// </summary>
        public override string HelpMessage =>
            $"{ProgramName} [ option... ]" + Environment.NewLine +
            "    -task: operation to perform (install|remove|repair|removeorrepair), required" + Environment.NewLine +
            "    -suite: suite config file. If not provided, path defaults to suite.xml" + Environment.NewLine +
            "    -options: option file" + Environment.NewLine +
            "    -responses: response file" + Environment.NewLine +
            "    -uilevel: interface level (all|progress|nonfatal|outcome|fatal|none), default=all" + Environment.NewLine +
            $"    -logdir: directory path for logs, default={DefaultLogDir}" + Environment.NewLine +
            "    -loglevel: logging level (all|debug|info|warn|error|fatal|off), default=warn" + Environment.NewLine +
            "    -msilogoptions: logging flags for MSIs (voicewarmups0x1n), default=v" + Environment.NewLine +
            "    -confirm: confirm prompt before performing the operation" + Environment.NewLine +
            Environment.NewLine +
            "  Setting Public Properties" + Environment.NewLine +
            "    [PROPERTY=PropertyValue]" + Environment.NewLine +
            Environment.NewLine +
            "Example: " + ProgramName + " -task install -suite \"C:\\user data\\suite.xml\" -uilevel success";
        
        /// <summary>
        /// Order matters: the base parse fills OptionMap, ArgumentList, ErrorText and WantHelp, an
        /// options file is then merged in, and validation runs last on the combined result.
        /// </summary>
        public override void Read()
        {
            base.Read();
            // A help request skips the options file and all validation, leaving every setting at
            // its default.
            if (WantHelp) return;
            // An options file is read only if the command line itself parsed without error.
            if (ErrorText == null && OptionMap.ContainsKey("options"))
            {
                string optionsPath = OptionMap["options"];
                // A null or invalid path is reported with the raw value and the file is not
                // opened.
                if (optionsPath == null || !PathString.IsValid(optionsPath))
                {
                    ErrorText = string.Format(REPORT_BAD_OPTIONS_PATH, optionsPath);
                }
                else
                {
                    // Command-line results are set aside and replaced with empty collections so
                    // that Read(reader) fills them with the file's contents alone.
                    IDictionary<string, string> savedOptions = OptionMap;
                    OptionMap = new Dictionary<string, string>();
                    IList<string> savedArguments = ArgumentList;
                    ArgumentList = new List<string>();
                    try
                    {
                        using (TextReader reader = new StreamReader(new PathString(optionsPath).Resolve().ToString()))
                        {
                            Read(reader);
                        }
                        // merge saved options if not already present
                        foreach (KeyValuePair<string, string> pair in savedOptions)
                        {
                            // A command-line option is added only for keys the file did not set;
                            // for example, -loglevel debug on the command line with loglevel info
                            // in the file ends as info.
                            if (!OptionMap.ContainsKey(pair.Key))
                            {
                                OptionMap.Add(pair);
                            }
                        }
                        // merge saved arguments if not already present
                        foreach (string arg in savedArguments)
                        {
                            // Arguments are merged by exact string match, so an argument that
                            // appears in both places is kept once.
                            if (!ArgumentList.Contains(arg))
                            {
                                ArgumentList.Add(arg);
                            }
                        }
                    }
                    catch (IOException e)
                    {
                        // Only IOException is caught, and a missing file falls under it; the
                        // message becomes ErrorText, so validation is skipped and the collections
                        // hold only what the file parse produced.
                        ErrorText = e.Message;
                    }

                }
            }
            // Runs only when neither the base parse nor the options file reported an error.
            if (ErrorText == null) ValidateAndProcess();
        }

        /// <summary>
        /// Each section below is guarded by ErrorText == null and writes its result into a field,
        /// so the order of the sections decides which error is reported when several options are
        /// bad.
        /// </summary>
        private void ValidateAndProcess()
        {
            #region validating options

            // check options strings against inbuilt list of valid options
            if (ErrorText == null)
            {
                // The loop does not stop on a hit, so with several unknown options the last one
                // checked is the one reported. The parse leaves an unknown option among the
                // arguments, where it is the word that starts with '-'.
                foreach (string option in OptionMap.Keys.Concat(ArgumentList.Where(arg => arg.StartsWith("-"))))
                {
                    // Array.IndexOf compares exactly, so a name matches only if it is one of the
                    // lowercase entries in validOptions.
                    if (Array.IndexOf(validOptions, option) == -1)
                    {
                        ErrorText = string.Format(REPORT_UNKNOWN_OPTION, option);
                    }
                }
            }

            // check public property=value settings
            if (ErrorText == null && ArgumentList.Count > 0)
            {
                // check arguments for public property =value assignments
                foreach (string assign in ArgumentList)
                {
                    // Arguments without '=' are skipped here without error.
                    if (assign.Contains("="))
                    {
                        // Splitting into at most two parts keeps any later '=' in the value:
                        // "A=b=c" gives key "A" and value "b=c"; a repeated key keeps the last
                        // value.
                        string[] assignment = assign.Split(new[] { '=' }, 2);
                        properties[assignment[0]] = assignment[1];
                    }
                }
            }

            #endregion

            #region processing options

            // task
            if (ErrorText == null)
            {
                // The task has no default and must be given. A switch given without a value stores
                // null, which is reported as a bad task.
                if (OptionMap.ContainsKey("task"))
                {
                    // Lowercasing lets "Install" or "REMOVE" match the cases below.
                    var nextValue = OptionMap["task"]?.ToLower();
                    switch (nextValue)
                    {
                        case "install":
                            task = Garletor.Tools.Chainer.Task.TaskOperation.Installation;
                            break;
                        case "remove":
                            task = Garletor.Tools.Chainer.Task.TaskOperation.Removal;
                            break;
                        case "repair":
                            task = Garletor.Tools.Chainer.Task.TaskOperation.Repair;
                            break;
                        case "removeorrepair":
                            task = Garletor.Tools.Chainer.Task.TaskOperation.RemoveOrRepair;
                            break;
                        default:
                            ErrorText = REPORT_BAD_TASK;
                            break;
                    }
                }
                else
                {
                    ErrorText = REPORT_BAD_TASK;
                }
            }

            // suite
            if (ErrorText == null)
            {
                // An explicit suite path is resolved when it is valid; otherwise the constructor's
                // default path is resolved.
                if (OptionMap.ContainsKey("suite"))
                {
                    var nextValue = OptionMap["suite"];
                    if (nextValue != null && PathString.IsValid(nextValue))
                    {
                        suitePath = new PathString(nextValue).Resolve();
                    }
                    else
                    {
                        ErrorText = string.Format(REPORT_BAD_SUITE_PATH, nextValue);
                    }
                }
                else
                {
                    // use the default path we derived in c'tor
                    suitePath = suitePath.Resolve();
                }
            }

            //response
            if (ErrorText == null)
            {
                // The responses file is optional, so responsePath stays null when the option is
                // absent.
                if (OptionMap.ContainsKey("responses"))
                {
                    var nextValue = OptionMap["responses"];
                    if (nextValue != null && PathString.IsValid(nextValue))
                    {
                        responsePath = new PathString(nextValue).Resolve();
                    }
                    else
                    {
                        ErrorText = string.Format(REPORT_BAD_RESPONSES_PATH, nextValue);
                    }
                }
            }

            // logdir
            if (ErrorText == null)
            {
                // Without -logdir, logDir keeps DefaultLogDir from its field initializer and is
                // not resolved.
                if (OptionMap.ContainsKey("logdir"))
                {
                    var nextValue = OptionMap["logdir"];
                    if (nextValue != null && PathString.IsValid(nextValue))
                    {
                        logDir = new PathString(nextValue).Resolve();
                    }
                    else
                    {
                        ErrorText = string.Format(REPORT_BAD_LOG_PATH, nextValue);
                    }
                }
            }

            // ui level
            if (ErrorText == null)
            {
                if (OptionMap.ContainsKey("uilevel"))
                {
                    // can be given as an int or name, but should map onto a UserInterfaceLevel
                    var nextValue = OptionMap["uilevel"];
                    // was supplied as a name - lowercase it
                    nextValue = nextValue?.ToLower();

                    // The name lookup comes first; int.TryParse returns false for null, and
                    // Enum.IsDefined rejects numbers that are not UserInterfaceLevel values, so
                    // both cases fall through to the error.
                    if (nextValue != null && userInterfaceLevelNames.ContainsKey(nextValue))
                    {
                        interfaceLevel = userInterfaceLevelNames[nextValue];
                    }
                    else if (int.TryParse(nextValue, out int levelInt)
                              && Enum.IsDefined(typeof(UserInterfaceLevel), levelInt))
                    {
                        interfaceLevel = (UserInterfaceLevel)levelInt;
                    }
                    else
                    {
                        ErrorText = string.Format(REPORT_BAD_UI_LEVEL, nextValue);
                    }
                }
            }

            // log level
            if (ErrorText == null)
            {
                if (OptionMap.ContainsKey("loglevel"))
                {
                    // can be given as an int or name, but should map onto a log4net.Level
                    var nextValue = OptionMap["loglevel"];
                    // was supplied as a name - lowercase it
                    nextValue = nextValue?.ToLower();

                    // A number is used as an index from Off to All: "4" gives Level.Info, while
                    // "7" or "-1" falls outside 0 to 6 and is reported as a bad level.
                    if (nextValue != null && logLevelNames.ContainsKey(nextValue))
                    {
                        logLevel = logLevelNames[nextValue];
                    }
                    else if (int.TryParse(nextValue, out int levelInt)
                             && levelInt >= 0 && levelInt < logLevelNumbers.Length)
                    {
                        logLevel = logLevelNumbers[levelInt];
                    }
                    else
                    {
                        ErrorText = string.Format(REPORT_BAD_LOG_LEVEL, nextValue);
                    }
                }
            }

            // MSI log mode
            if (ErrorText == null)
            {
                if (OptionMap.ContainsKey("msilogoptions"))
                {
                    var nextValue = OptionMap["msilogoptions"];
                    if (nextValue != null)
                    {
                        // ErrorText is assigned inside the condition, and the parsed flags are
                        // applied only when the parse returned no report; the value is lowercased
                        // first, so "VN" is read as "vn".
                        if ((ErrorText = ParseMSILogMode(nextValue.ToLower(), out LogMode parsedFlags)) == null)
                        {
                            MSILogFlags = parsedFlags;
                        }
                    }
                    else ErrorText = REPORT_BAD_MSILOGOPTIONS;
                }
            }

            // confirm
            if (ErrorText == null)
            {
                if (OptionMap.ContainsKey("confirm"))
                {
                    // shouldn't have a value
                    if (OptionMap["confirm"] != null)
                    {
                        ErrorText = string.Format(REPORT_VALUE_NOT_ALLOWED, "confirm");
                        return;
                    }
                    // Reached only when the switch was recorded with a null value by its handler.
                    confirm = true;
                }
            }

            #endregion
        }

        #endregion

        #region public properties

        /// <summary>
        /// Unlike the other settings, Task has a setter, so callers can change the operation after
        /// parsing.
        /// </summary>
        internal Task.TaskOperation Task
        {
            get => task;
            set => task = value;
        }

        /// <summary>
        /// Null when -responses was not given; ToString allows for this.
        /// </summary>
        internal PathString ResponseFilePath => responsePath;

        internal PathString SuiteFilePath => suitePath;

        internal PathString LogDirectory => logDir;

        internal UserInterfaceLevel UILevel => interfaceLevel;

        internal Level LogLevel => logLevel;

        internal LogMode MSILogOptions => MSILogFlags;

        internal bool Confirm => confirm;

        internal IDictionary<string,string> Properties => properties;

        #endregion

        #region private methods
        
        /// <summary>
        /// Parses the log flag string (in extended MSI format) into
        /// a set of MSI LogMode flags.
        /// </summary>
        /// <param name="flagString"></param>
        /// <param name="flags">Parameter where output will be put</param>
        /// <returns>Null if OK; an error message if bad input was supplied</returns>
        private static string ParseMSILogMode(string flagString, out LogMode flags)
        {
            // Every rule check below runs, and a later match overwrites an earlier report, so the
            // last failing rule is the one returned; "0v" fails the v rule and then the 0 rule,
            // and reports REPORT_FLAGS_0_ONLY.
            string report = null;

            // flags 1 and n should always appear together
            Predicate<char> hasnoN = c => "n1".IndexOf(c) == -1;
            // Any character outside "n1" fails this rule when '1' is present: "1n" passes, while
            // "1e" is reported.
            if (flagString.Contains("1") && Array.Exists(flagString.ToCharArray(), hasnoN))
            {
                report = REPORT_FLAGS_1_WITH_N_ONLY;
            }
            // flag v is the normal best value - it should always appear with n and may also appear with x
            Predicate<char> hasnoNOrX = c => "nxv".IndexOf(c) == -1;
            // When 'v' is present, only 'n', 'x' and 'v' may appear: "v", "vn" and "vxn" pass,
            // while "vw" is reported.
            if ((flagString.Contains("v") && Array.Exists(flagString.ToCharArray(), hasnoNOrX)))
            {
                report = REPORT_FLAGS_V_WITH_X_N_ONLY;
            }
            //flag 0 should never combine with others
            if (flagString.Contains("0") && flagString.Length > 1)
            {
                report = REPORT_FLAGS_0_ONLY;
            }
            //flag n only has meaning when combined with others
            if (flagString == "n")
            {
                // Only the exact string "n" is caught; 'n' combined with other flags passes this
                // rule.
                report = REPORT_N_NEEDS_MORE;
            }
            //a minimum of 1 flag should always appear
            if (flagString == "")
            {
                // An empty value passes every earlier rule, since each of them needs a character,
                // so it is caught here.
                report = REPORT_NO_FLAGS;
            }

            // The out parameter is set before the outcome is known, so it holds a value even when
            // an error is returned.
            flags = LogMode.None;
            if (report == null)
            {
                // basic parse
                foreach (char nextChar in flagString)
                {
                    // An unknown character such as 'z' stops the parse with a report; the partly
                    // built flags are then ignored by the caller because the report is non-null.
                    if (!MSILogFlagChars.TryGetValue(nextChar, out LogMode nextFlag))
                    {
                        report = string.Format(REPORT_NO_SUCH_FLAG, nextChar);
                        break;
                    }
                    // Flags accumulate bitwise, so "iwe" gives status | nonFatalWarnings | error,
                    // and a repeated character changes nothing.
                    flags = flags | nextFlag;
                }
            }
            return report;
        }

        #endregion

        #region debugging methods

        /// <summary>
        /// Lists the parsed settings one per line for debugging; Trim drops the final line break
        /// that AppendLine leaves.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine($"{GetType().FullName}:");
            sb.AppendLine($"Base: {base.ToString()}");
            sb.AppendLine($"Task: {task.ToString()}");
            sb.AppendLine($"UILevel: {interfaceLevel.ToString()}");
            sb.AppendLine($"Suite path: {suitePath.ToString()}");
            // Guarded because responsePath stays null when no responses file was given.
            sb.AppendLine($"Response path: {(responsePath == null ? "" : responsePath.ToString())}");
            sb.AppendLine($"Logger directory: {logDir.ToString()}");
            sb.AppendLine($"Logger level: {logLevel.ToString()}");
            sb.AppendLine($"MSI log level: {MSILogFlags.ToString()}");
            sb.AppendLine("Confirm ? " + (confirm ? "yes" : "no"));
            return sb.ToString().Trim();
        }
        #endregion
    }
    #endregion
}
