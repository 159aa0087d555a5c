/*
 * Entry point and top-level driver of the installer chainer. Main reads the command line and sets
 * the user interface level, file locations and logging. It then settles a remove-or-repair choice
 * or a confirmation prompt, and takes a machine-wide mutex so that a second instance exits before
 * handing control to Execute. Execute loads the suite, applies command-line properties to its data
 * store, performs the chosen task, maps its result to an exit code and offers a restart when one
 * is needed. Logger stays null until Main creates it, so paths that can run earlier check for
 * that.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Management;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using Wintellect.PowerCollections;

using System.Windows.Forms;
using Microsoft.Win32;
using Garletor.Tools.Chainer.Customisation;
using Garletor.Tools.Common;
using Garletor.Tools.Msi;
using log4net.Config;
using log4net.Core;
using NetMatters;

namespace Garletor.Tools.Chainer
{
    internal sealed class Program
    {
        // Exit codes returned by the program.
        enum ExitCode
        {
            /// <summary>
            /// Main returns these as integers, so NoError is 0 and each later member counts up by
            /// one, from CommandLineSyntax at 1 to UserCancelled at 5.
            /// </summary>
            NoError = 0,
            CommandLineSyntax,
            AnotherInstanceRunning,
            UnspecifiedException,
            ErrorOccurred,
            UserCancelled,
        }

        /// <summary>
        /// Created by the static constructor before Main runs; Execute is an instance method, so
        /// Main calls it through this single instance.
        /// </summary>
        private static readonly Program programInstance;
        private static readonly ProgramOptions argumentReader;
        /// <summary>
        /// Assigned only when Main reaches the single-instance check; it stays null if Main returns
        /// earlier.
        /// </summary>
        private static System.Threading.Mutex singleInstanceMutex;

        #region Report messages

        private const string LOG_DIRECTORY_DESCRIPTION = "the logs subdirectory of the application data directory";
        private const string REPORT_INSTANCE_ALREADY_RUNNING = "Another instance of the application is already running. This instance will exit.";
        /// <summary>
        /// Formatted with the exception message as {0}, its type name as {1} and the log location
        /// as {2}, so the text shows the log folder first and the exception details last.
        /// </summary>
        private const string REPORT_UNCAUGHT_EXCEPTION = "An error occurred and the program was aborted. You can try running the program again but if the same problem repeats, please generate a debug log (usually found in {2}) and contact technical support.\r\n\r\n{1}\r\n{0}";
        private const string REPORT_RESTART_REQUIRED_TEXT = "Windows must be restarted to complete installation. Would you like to restart now ?";
        private const string REPORT_RESTART_REQUIRED_CAPTION = "Machine Restart Required";

        #endregion

        /// <summary>
        /// Property allowing access to the LogCoordinator
        /// </summary>
        internal static LogCoordinator Logger { get; set; }


        /// <summary>
        /// Property allowing access to the PackageTracker
        /// </summary>
        internal static PackageTracker Tracker { get; set; }

        /// <summary>
        /// Property allowing access to the InterfaceCoordinator
        /// </summary>
        internal static InterfaceCoordinator Interface { get; } = new InterfaceCoordinator();

        /// <summary>
        /// True if the session is shutting down.
        /// </summary>
        internal static bool IsSystemShuttingDown { get; private set; } = false;


        /// <summary>
        /// This is the entry point for the program, from which execution begins when the program
        /// is invoked.
        /// </summary>
        [STAThread]
        private static int Main()
        {
            // If we get an exception that's funky, check that STAThread
            // qualifier appears before main().

            ExitCode retCode;

            try
            {
                Application.EnableVisualStyles();
                // Runs before the arguments are read, so a leftover pending file operation naming
                // this executable is cleared even if the command line later turns out to be bad.
                UnschedulePendingReboots();

                // Parsing fills HelpRequested, ErrorMessage and the option values used below; help
                // is tested first, so if both are set the help text is shown rather than the
                // error.
                argumentReader.Read();

                if (argumentReader.HelpRequested)
                {
                    Interface.ReportAtLevel(UserInterfaceLevel.Full, argumentReader.HelpMessage);
                    retCode = ExitCode.NoError;
                    return (int)retCode;
                }

                if (argumentReader.ErrorMessage != null)
                {
                    Interface.ReportAtLevel(UserInterfaceLevel.Basic, argumentReader.ErrorMessage);
                    retCode = ExitCode.CommandLineSyntax;
                    return (int)retCode;
                }

                // Level is set only after help and syntax errors are handled, so those two
                // messages are shown at the interface's initial level.
                Interface.Level = argumentReader.UILevel;

                // File locations are set before the logger is created; the suite folder is the
                // directory that contains the suite file.
                FileSpy.SuiteFolder = argumentReader.SuiteFilePath.Parent();
                FileSpy.LogFolder = argumentReader.LogDirectory;

                Logger = new LogCoordinator(
                    argumentReader.LogDirectory,
                    argumentReader.SuiteFilePath.BaseName,
                    argumentReader.LogLevel);
                Logger.MSIOptions = argumentReader.MSILogOptions;
                Logger.Log.Info("Logging started.");
                Logger.Log.Info(argumentReader);

                if (argumentReader.UILevel == UserInterfaceLevel.Full)
                {
                    // The removeorrepair verb needs a user choice, so with the full UI the stock
                    // message box buttons are relabelled: Yes becomes Uninstall, No becomes
                    // Repair, and Cancel is the default button.
                    if (TaskOperationNames.Verb(argumentReader.Task) == "removeorrepair")
                    {
                        MessageBoxManager.Register();
                        MessageBoxManager.Yes = "Uninstall";
                        MessageBoxManager.No = "Repair";
                        switch (MessageBox.Show("Do you want to Uninstall or Repair the application?", Application.ProductName,
                           MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button3))
                        {
                            case DialogResult.Yes:
                                argumentReader.Task = Task.TaskOperation.Removal;
                                Logger.Log.Info("User chose Removal option.");
                                break;
                            case DialogResult.No:
                                argumentReader.Task = Task.TaskOperation.Repair;
                                Logger.Log.Info("User chose Repair option.");
                                break;
                            // The relabelling is undone on each way out of this dialog, here
                            // before returning and below after a choice.
                            case DialogResult.Cancel:
                                MessageBoxManager.Unregister();
                                return (int)ExitCode.UserCancelled;
                        }
                        MessageBoxManager.Unregister();
                    }
                    else if (argumentReader.Confirm)
                    {
                        // With confirmation requested, No is the default button, and choosing it
                        // ends the program with UserCancelled before any suite is loaded.
                        if (MessageBox.Show("Are you sure you want to " + TaskOperationNames.Verb(argumentReader.Task) + " the application ?", Application.ProductName,
                           MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.No)
                        {
                            return (int)ExitCode.UserCancelled;
                        }
                    }
                }
                else
                {
                    // Without the full UI nobody can choose between removal and repair, so the run
                    // stops as a syntax error that is logged but not shown to the user.
                    if (TaskOperationNames.Verb(argumentReader.Task) == "removeorrepair")
                    {
                        Logger.Log.Error("RemoveOrRepair was specified with no User Interface. Specify the operation required or enable the full UI so the user can choose the operation.");
                        return (int)ExitCode.CommandLineSyntax;
                    }
                }


                bool mutexCreated;
                // Requesting initial ownership of a name with the Global prefix makes the check
                // span all login sessions. mutexCreated is false when another process already owns
                // that name, and this instance then reports and exits with AnotherInstanceRunning.
                singleInstanceMutex = new System.Threading.Mutex(true, @"Global\Garletor.Tools.Chainer", out mutexCreated);
                if (!mutexCreated)
                {
                    Interface.ReportAtLevel(UserInterfaceLevel.Basic, REPORT_INSTANCE_ALREADY_RUNNING);
                    Logger.Log.Fatal(REPORT_INSTANCE_ALREADY_RUNNING);
                    retCode = ExitCode.AnotherInstanceRunning;
                }
                else
                {
                    // Handlers are attached only for the instance that runs the task, and the
                    // finally block detaches them whichever way Main is left.
                    SystemEvents.SessionEnding += HandleSessionEnding;
                    MessageEvents.MessageReceived += HandleSettingChange;
                    MessageEvents.WatchMessage(WM_SETTINGCHANGE);
                    retCode = programInstance.Execute();
                }
                return (int)retCode;
            }
            catch (Exception e)
            {
                // Logger is null when the failure happened before it was built; in that case a
                // general description of the log folder stands in for its path and nothing is
                // written to the log.
                string directory = Logger == null ? LOG_DIRECTORY_DESCRIPTION : "" + Logger.Directory;
                Interface.ReportAtLevel(UserInterfaceLevel.Basic, 
                    String.Format(REPORT_UNCAUGHT_EXCEPTION, e.Message, e.GetType().Name, directory));
                if (Logger != null)
                {
                    Logger.Log.Fatal("" + e);
                }
                retCode = ExitCode.UnspecifiedException;
                return (int)retCode;
            }
            finally
            {
                // Runs on every exit, including the early returns for help, syntax errors and
                // cancellation, where the handlers were never attached.
                MessageEvents.MessageReceived -= HandleSettingChange;
                SystemEvents.SessionEnding -= HandleSessionEnding;
                if (Logger != null)
                {
                    Logger.Log.Info("Logging ended.");
                }
            }
        }

        /// <summary>
        /// Windows message number of WM_SETTINGCHANGE, watched so that environment changes made by
        /// other processes reach this one.
        /// </summary>
        const int WM_SETTINGCHANGE = 26;

        public override string ToString()
        {
            System.Text.StringBuilder s = new System.Text.StringBuilder();
            s.AppendLine(this.GetType().FullName + ":");
            s.AppendLine(argumentReader.ToString());
            s.AppendLine(Logger == null ? "LogCoordinator not initialised." : "" + Logger);
            s.AppendLine("" + Interface);
            s.AppendLine("System shutdown ? " + IsSystemShuttingDown);
            return s.ToString().Trim();
        }

        private Program()
        {
        }

        /// <summary>
        /// Runs before Main, so the options reader and the program instance exist from the first
        /// line of Main.
        /// </summary>
        static Program()
        {
            programInstance = new Program();
            argumentReader = new ProgramOptions();
        }

        private ExitCode Execute()
        {
            Trace.WriteLine("In Program.Execute");
            ExitCode retCode = ExitCode.NoError;

            SplashScreen splashScreen = null;
            Suite suite = null;
            try
            {
                // The waiting state and the splash screen cover only suite loading. The finally
                // block clears both even when the Suite constructor throws, and that exception
                // then passes up to the handler in Main.
                Interface.StartWaiting();

                // Splash screen first
                if (argumentReader.UILevel == UserInterfaceLevel.Full ||
                    argumentReader.UILevel == UserInterfaceLevel.Reduced)
                {
                    // The splash image is read from the folder that holds the executable; other UI
                    // levels show no splash.
                    splashScreen = new SplashScreen(System.IO.Path.Combine(Application.StartupPath, "GARLETORSplash.png"));
                    splashScreen.Reveal();
                }

                suite = new Suite(argumentReader.SuiteFilePath);

                // Do this after creating the suite, which initially populates the data store.
                foreach (var prop in argumentReader.Properties)
                {
                    // Command-line values overwrite any entry with the same key that loading the
                    // suite put into the data store.
                    suite.DataStore[prop.Key] = prop.Value;
                }

            }
            finally
            {
                splashScreen?.Conceal();
                Interface.StopWaiting();
            }

            // Do it
            Task t = suite.GetTask(argumentReader.Task);
            // The data store is logged after Perform so the log records any values the task set.
            t.Perform(suite);
            Logger.Log.Info(suite.DataStore);
            // Cancellation is checked before errors, so a cancelled task that also recorded an
            // error exits with UserCancelled; a task that is neither cancelled nor failed keeps
            // NoError.
            if (t.Result.Cancelled)
            {
                retCode = ExitCode.UserCancelled;
            }
            else if (!t.Result.TaskError.IsEmpty)
            {
                retCode = ExitCode.ErrorOccurred;
            }

            // A restart is offered only after a task that neither failed nor was cancelled.
            if (retCode == ExitCode.NoError)
            {
                this.Restart(suite, t);
            }

            Trace.WriteLine("Out Program.Execute");
            return retCode;
        }

        #region Execution sequence

        private static void UnschedulePendingReboots()
        {
            Trace.WriteLine("In Program.UnschedulePendingReboots");

            // PendingFileRenameOperations is a multi-string value of source and destination pairs
            // that Windows processes at the next boot, where an empty destination means the source
            // is deleted. GetValue returns null when the value is absent, and then nothing is
            // changed.
            string[] value = (string[])Registry.GetValue(
               @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\Session Manager", 
               "PendingFileRenameOperations", null);
            if (value != null)
            {
                // The list is rewritten only if it names this executable itself, compared
                // case-insensitively with the \??\ prefix that Windows puts on these paths.
                if (Array.Exists<string>(value,
                   delegate (string s) { return string.Compare(s, @"\??\" + Application.ExecutablePath, true) == 0; }))
                {
                    // Remove entries containing our own executable path and any empty values after that.
                    IList<string> otherEntries = new List<string>();
                    PathString exeFolder = new PathString(Application.StartupPath);
                    // Walks the pairs two entries at a time: p indexes each source and p + 1 its
                    // destination.
                    for (int p = 0; p < value.Length; p+=2)
                    {
                        // Pairs whose source lacks the \??\ prefix are not copied, so they leave
                        // the list as well.
                        if (value[p].StartsWith(@"\??\"))
                        {
                            PathString entryFolder = new PathString(value[p].Substring(4));
                            // A pair is kept when its source is neither the executable's folder
                            // nor directly inside it, or when its destination is non-empty. With
                            // the executable in C:\App, a pair of \??\C:\App\setup.exe and an
                            // empty destination is dropped, while the same source with a non-empty
                            // destination is kept.
                            if (!entryFolder.Equals(exeFolder) && 
                                !entryFolder.Parent().Equals(exeFolder) || value[p + 1] != "")
                            {
                                otherEntries.Add(value[p]);
                                otherEntries.Add(value[p + 1]);
                            }
                        }
                    }
                    // When nothing else remains the value is deleted rather than written back
                    // empty; the false argument stops DeleteValue from throwing if the value is
                    // already gone.
                    if (otherEntries.Count == 0)
                    {
                        using (RegistryKey key = Registry.LocalMachine.OpenSubKey(
                           @"SYSTEM\CurrentControlSet\Control\Session Manager", 
                          RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.SetValue))
                        {
                            key.DeleteValue("PendingFileRenameOperations", false);
                        }
                    }
                    else
                    {
                        // Otherwise the remaining pairs are written back, in their original order,
                        // as a multi-string value.
                        Registry.SetValue(
                           @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\Session Manager",
                           "PendingFileRenameOperations", Algorithms.ToArray(otherEntries));
                    }
                }
            }

            Trace.WriteLine("Out Program.UnschedulePendingReboots");
        }

        static void HandleSettingChange(object sender, MessageReceivedEventArgs msgEvent)
        {
            // If a global environment variable (i.e. one in the registry) has been changed outside this
            // application then the current execution environment needs updating to reflect that change,
            // otherwise child processes will be using the old values rather than the new ones.

            if (msgEvent.Message.Msg == WM_SETTINGCHANGE)
            {
                // For WM_SETTINGCHANGE, a zero wParam with a non-zero lParam means lParam names
                // the settings area that changed, as it does for environment changes. The name is
                // not read, so any such broadcast refreshes the environment.
                if (msgEvent.Message.WParam == (IntPtr)0)
                {
                    if (msgEvent.Message.LParam != (IntPtr)0)
                    {
                        EnvironmentBlock environment = new EnvironmentBlock();
                        environment.Update();
                        if (Logger != null)
                        {
                            Logger.Log.Warn("Environment variables updated.");
                        }
                    }
                }
            }
        }

        void Restart(Suite suite, Task task)
        {
            Trace.WriteLine("In Program.Restart");
            // Any of three sources triggers the prompt: a RequiresRestart entry in the data store,
            // which must hold a bool; a reboot pending according to Windows Update; or the task's
            // own result.
            if ((suite.DataStore.ContainsKey("RequiresRestart") && (bool)suite.DataStore["RequiresRestart"]) 
                 || IsRebootPending() || task.Result.RebootIsRequired)
            {
                Logger.Log.Info("A reboot is required.");
                // Any answer other than No, including the default Yes, leads to the restart.
                if (Interface.ReportAtLevel(UserInterfaceLevel.Standard, REPORT_RESTART_REQUIRED_TEXT,
                   MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1) != DialogResult.No)
                {
                    Logger.Log.Info("Restarting Windows.");
                    ManagementClass win32OperatingSystem = new ManagementClass("Win32_OperatingSystem");
                    win32OperatingSystem.Get();
                    // Win32Shutdown needs the shutdown privilege, which WMI enables for the call
                    // only when EnablePrivileges is set on the scope.
                    win32OperatingSystem.Scope.Options.EnablePrivileges = true;
                    ManagementBaseObject m_params = win32OperatingSystem.GetMethodParameters("Win32Shutdown");
                    // The flags add the two values in the comment, 4 + 2 = 6, asking for a forced
                    // reboot that does not wait for applications to close.
                    m_params["Flags"] = "6"; //Force Shutdown = 4, Reboot = 2.
                    m_params["Reserved"] = "0";
                    // The method is invoked on each operating system instance that WMI returns,
                    // and its return value is only traced.
                    foreach (ManagementObject manObj in win32OperatingSystem.GetInstances())
                    {
                        ManagementBaseObject outParams = manObj.InvokeMethod("Win32Shutdown", m_params, null);
                        if (outParams != null)
                        {
                            Trace.WriteLine(String.Format("Win32Shutdown returned {0}", outParams["returnValue"]));
                        }
                    }
                }
            }
            Trace.WriteLine("Out Program.Restart");
        }

        /// <summary>
        /// Any failure, such as the Windows Update agent being unavailable, is logged and treated
        /// as no pending reboot. The log call expects Logger to exist, which holds when this is
        /// called from Restart.
        /// </summary>
        private static bool IsRebootPending()
        {
            Trace.WriteLine("In Program.IsRebootPending");
            bool bRebootPending = false;

            try
            {
                // The Windows Update agent's SystemInfo object is created from its ProgID and its
                // RebootRequired property is read through late binding, so no interop assembly is
                // needed.
                Type systemInfoType = Type.GetTypeFromProgID("Microsoft.Update.SystemInfo");
                object systemInfo = Activator.CreateInstance(systemInfoType);
                bRebootPending = (bool)systemInfoType.InvokeMember("RebootRequired", BindingFlags.GetProperty, null, systemInfo, new object[] { });
            }
            catch (Exception e)
            {
                Logger.Log.Error("Couldn't determine if a system reboot is pending. " + e.Message);
                bRebootPending = false;
            }
            finally
            {
                Trace.WriteLine("Out Program.IsRebootPending");
            }

            return bRebootPending;
        }

        /// <summary>
        /// Sets IsSystemShuttingDown for other code to read; every reason other than Logoff is
        /// logged as a system shutdown.
        /// </summary>
        private static void HandleSessionEnding(object sender, SessionEndingEventArgs sessionEndEvent)
        {
            if (Logger != null)
            {
                Logger.Log.Fatal("Login session is ending because " +
                   (sessionEndEvent.Reason == SessionEndReasons.Logoff
                       ? "user is logging off."
                       : "system is shutting down."));
            }

            IsSystemShuttingDown = true;
        }

        #endregion
    }
}
