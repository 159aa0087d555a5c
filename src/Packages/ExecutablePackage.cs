using System;
using System.Text;
using System.Diagnostics;
using System.Windows.Forms;
using Garletor.Tools.Common;

namespace Garletor.Tools.Chainer.Packages
{
    /// <summary>
    /// A package that is installed and uninstalled by the execution of an external program, command or batch file.
    /// </summary>
    internal class ExecutablePackage : InstallerPackage
    {
        /// <summary>Initialises the object, but doesn't set the commands.</summary>
        internal ExecutablePackage(string name, TokenString pathToPackage,
                                   Expression<bool> installedTest, TokenString installedPath)
                                 : base(name, pathToPackage)
        {
            Trace.WriteLine("ExecutablePackage.ExecutablePackage");
            installationCheck = installedTest;
            installationPath = installedPath;
            // The UI receives Cancel so that user cancellation changes opResult during a running
            // command.
            executableUIInstance = new ExecutableUI(Cancel);
        }
        /// <summary>Runs the commands specified in the configuration file.</summary>
        internal override void Install()
        {
            Trace.WriteLine("In ExecutablePackage.Install");
            // Sanity check - we can't install if we don't have any instructions on how to do the job.
            if (packageInstallCommand == null)
                throw new InvalidOperationException(REPORT_NO_COMMAND);
            Program.Logger.Log.Info(string.Format(REPORT_INSTALLING_PACKAGE, Name));
            // Reset to Success before running. Cancel() can overwrite this while the command runs,
            // and that is checked once it returns.
            opResult = Common.TaskResult.Success;
            // If it's already installed skip the step
            if (IsInstalled() == true)
            {
                Program.Logger.Log.Info(string.Format(REPORT_ALREADY_INSTALLED, Name));
                Trace.WriteLine("Out ExecutablePackage.Install");
                return;
            }
            // Run the Command
            try
            {
                // Pumping the message loop keeps the window responsive and lets the UI's cancel
                // action reach Cancel() while Run blocks.
                packageInstallCommand.PeriodicCallBack = delegate { Application.DoEvents(); };
                packageInstallCommand.Run();
                // Logging is skipped if Run throws. The exception then propagates with opResult
                // still Success.
                Program.Logger.LogCommand(Name, MakeLogFileName("Install"), packageInstallCommand);
            }
            finally
            {
                // Cleared even if Run throws, so the command never pumps messages outside this
                // call.
                packageInstallCommand.PeriodicCallBack = null;
            }
            // Check the result of the command execution
            if (opResult.Cancelled || packageInstallCommand.Result.Cancelled)
                opResult = Common.TaskResult.Cancel;
            else if (!packageInstallCommand.Result.TaskError.IsEmpty)
                opResult = new TaskResult(new Error(null, String.Format(REPORT_INSTALL_ERROR, Name),
                                                    packageInstallCommand, packageInstallCommand.Result.TaskError));
            else
                Program.Logger.Log.Info(string.Format(REPORT_SUCCESSFUL_INSTALLATION, Name));
            Trace.WriteLine("Out ExecutablePackage.Install");
        }

        /// <summary>Uninstalls the component by calling one and only one external program.</summary>
        internal override void Remove()
        {
            Trace.WriteLine("In ExecutablePackage.Remove");
            // Sanity check - we can't remove if we don't have any instructions on how to do the job.
            if (packageRemoveCommand == null)
                throw new InvalidOperationException(REPORT_NO_COMMAND);
            Program.Logger.Log.Info(string.Format(REPORT_REMOVING_PACKAGE, Name));
            // Reset to Success before running. Cancel() can overwrite this during the run, and
            // that is checked afterwards.
            opResult = Common.TaskResult.Success;
            // If it's not installed skip the step
            if (IsInstalled() == false)
            {
                Program.Logger.Log.Info(string.Format(REPORT_NOT_PRESENT, Name));
                Trace.WriteLine("Out ExecutablePackage.Remove");
                return;
            }
            // Run the Command
            try
            {
                // Keeps the UI responsive and lets a cancel request reach Cancel() while the
                // removal runs.
                packageRemoveCommand.PeriodicCallBack = delegate { Application.DoEvents(); };
                packageRemoveCommand.Run();
                Program.Logger.LogCommand(Name, MakeLogFileName("Remove"), packageRemoveCommand);
            }
            finally
            {
                // Cleared even if Run throws.
                packageRemoveCommand.PeriodicCallBack = null;
            }
            // Cancellation takes precedence over any error the command reported.
            if (opResult.Cancelled || packageRemoveCommand.Result.Cancelled)
                opResult = Common.TaskResult.Cancel;
            else if (!packageRemoveCommand.Result.TaskError.IsEmpty)
                opResult = new TaskResult(new Error(null, string.Format(REPORT_REMOVE_ERROR, Name),
                                                    packageRemoveCommand, packageRemoveCommand.Result.TaskError));
            else
                Program.Logger.Log.Info(string.Format(REPORT_SUCCESSFUL_REMOVAL, Name));
            Trace.WriteLine("Out ExecutablePackage.Remove");
        }

        /// <summary>Fix the installation if it's broken. Typical of MSI because there's a high expectation of the database being correct.</summary>
        /// <notes>We can't repair the installation, because the user can have changed a lot of stuff outside our control. We just check if it's there.</notes>
        internal override void Repair()
        {
            Trace.WriteLine("In ExecutablePackage.Repair");

            Program.Logger.Log.Info(String.Format(REPORT_REPAIRING_PACKAGE, Name));
            // Repair never fails. It only logs whether the package is absent or present.
            opResult = Common.TaskResult.Success;

            // A null result (no check configured) falls through to the warning that repair is
            // unsupported.
            if (IsInstalled() == false)
                Program.Logger.Log.Info(string.Format(REPORT_NOT_PRESENT, Name));
            else
                Program.Logger.Log.Warn(string.Format(REPORT_CANT_REPAIR, Name));
            Trace.WriteLine("Out ExecutablePackage.Repair");
        }
        /// <summary>Whether the package has been installed or not</summary>
        /// <returns>True if installed, false if not, null if not possible to determine.</returns>
        public override bool? IsInstalled()
        {
            Trace.WriteLine("ExecutablePackage.IsInstalled");
            // The null-conditional yields null when no check was configured. Null is neither ==
            // true nor == false, so Install always runs its command, and Remove and Repair treat
            // the package as present.
            return installationCheck?.Evaluate();
        }
        /// <summary>
        /// Get the path where the package has been installed to.
        /// </summary>
        /// <returns>A pathname of the formatted output token; or null if the path has not been declared.</returns>
        public override PathString InstallPath => (installationPath != null) ? new PathString(installationPath.Expand()) : null;

        internal override PackageUI UI { get { return executableUIInstance; } }

        /// <summary>Stop what we're doing.</summary>
        protected override void Cancel()
        {
            opResult = Common.TaskResult.Cancel;
        }

        //==========================================
        // Properties
        
        /// <summary>Set the tasks used to install the package.</summary>
        internal Command InstallCommand
        {
            // Write-once: a second assignment throws, and so does null. Install throws if this was
            // never set.
            set
            {
                if (value == null)
                    throw new ArgumentNullException("value");
                if (packageInstallCommand != null)
                    throw new InvalidOperationException(String.Format(REPORT_ALREADY_SET, "InstallCommand"));
                packageInstallCommand = value;
            }
        }

        /// <summary>Set the command used to uninstall the package.</summary>
        internal Command RemoveCommand
        {
            // Write-once: a second assignment throws, and so does null. Remove throws if this was
            // never set.
            set
            {
                if (value == null)
                    throw new ArgumentNullException("value");
                if (packageRemoveCommand != null)
                    throw new InvalidOperationException(String.Format(REPORT_ALREADY_SET, "RemoveCommand"));
                packageRemoveCommand = value;
            }
        }

        /// <summary>Debug information about the object.</summary>
        public override string ToString()
        {
            StringBuilder ret = new StringBuilder();

            ret.AppendLine(GetType().FullName);
            ret.AppendLine("Base: " + base.ToString());
            // A missing check is shown as "Always", although IsInstalled returns null in that
            // case.
            ret.AppendFormat("Installed if: {0}\r\n", (installationCheck == null) ? "Always" : installationCheck.ToString());
            ret.AppendFormat("Installed to: {0}\r\n", (installationPath == null) ? "Unknown" : installationPath.ToString());
            ret.AppendFormat("Install command: {0}\r\n", (packageInstallCommand == null) ? "" : packageInstallCommand.ToString());
            ret.AppendFormat("Remove  command: {0}\r\n", (packageRemoveCommand == null) ? "" : packageRemoveCommand.ToString());
            ret.AppendLine(executableUIInstance.ToString());

            // Trim drops the final line break that AppendLine leaves.
            return ret.ToString().Trim();
        }

        //==========================================
        // Private stuff

        private const string REPORT_ALREADY_SET = "{0} has already been set and cannot be changed.";
        private const string REPORT_NO_COMMAND = "The command for that operation has not been set.";
        private const string REPORT_CANT_REPAIR = "Package '{0}' is an executable and doesnt support repair.";
        protected const string REPORT_INSTALL_ERROR = "Package '{0}' could not be installed.";
        protected const string REPORT_REMOVE_ERROR = "Package '{0}' could not be removed.";
        protected const string REPORT_REPAIR_ERROR = "Package '{0}' could not be repaired.";

        private readonly ExecutableUI executableUIInstance;
        private readonly Expression<bool> installationCheck;
        private Command packageInstallCommand = null;
        private Command packageRemoveCommand = null;
        private TokenString installationPath = null;
    }
}
