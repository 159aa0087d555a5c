/*
 * Two workflow steps that create and delete the suite's uninstall entry in the registry of the
 * local machine. Both act only when the workflow is moving forward and the step's condition, if
 * any, is true. Otherwise they end with Skip and pass on the direction they arrived with, so going
 * back past them leaves the registry as it is. RegisterARPStep fills the key from an ARPSettings
 * object and expands its token paths first. DeregisterARPStep removes the same key, found from the
 * same UNINSTALL_KEY_PATH and suite ID.
 */
using System.Diagnostics;
using Garletor.Tools.Common;
using Microsoft.Win32;

namespace Garletor.Tools.Chainer.ChainerSteps
{
    /// <summary>
    /// Writes the suite's uninstall entry: the key named by the suite ID under the uninstall key
    /// of HKEY_LOCAL_MACHINE, with Windows' own value names.
    /// </summary>
    internal class RegisterARPStep : StepBase
    {
        private const string DESCRIPTION = "Registering the application.";

        private readonly ARPSettings settings;

        internal RegisterARPStep(ARPSettings settings)
        {
            this.settings = settings;
        }

        public override string Description
        {
            // A non-blank description set on the step wins; otherwise the fixed text is shown.
            get => string.IsNullOrWhiteSpace(this.stepDescription) ? DESCRIPTION : this.stepDescription;
        }

        internal override void Launch(WorkflowBase workflow, WorkflowDirection previousDirection)
        {
            Trace.WriteLine("In RegisterARPStep.Launch");
            // Going backward, or a false condition, writes nothing and reports Skip in the same
            // direction.
            if (previousDirection != WorkflowDirection.Forward || ((this.Condition != null) && !this.Condition.Evaluate()))
            {
                this.OnStepEnding(new StepEndingEventArgs(previousDirection, TaskResult.Skip));
                return;
            }
            Program.Logger.Log.Info($"Writing the uninstall entry {settings.ID}.");
            // CreateSubKey opens the key when it already exists, so running again overwrites the
            // values in place. A value left out this time, such as an optional one that is now
            // null, keeps what an earlier run wrote.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(ARPSettings.UNINSTALL_KEY_PATH + @"\" + settings.ID))
            {
                key.SetValue("DisplayName", settings.Name);
                // The icon is written as path, comma, index: an expanded path of C:\App\app.exe
                // with index 0 becomes "C:\App\app.exe,0".
                key.SetValue("DisplayIcon", settings.IconPath.Expand() + "," + settings.IconIndex);
                key.SetValue("DisplayVersion", settings.Version.ToString());
                // Major and minor are stored again as DWORD numbers beside the DisplayVersion
                // string: a version with Major 2 and Minor 5 writes 2 and 5.
                key.SetValue("VersionMajor", settings.Version.Major, RegistryValueKind.DWord);
                key.SetValue("VersionMinor", settings.Version.Minor, RegistryValueKind.DWord);
                key.SetValue("Publisher", settings.Publisher);
                key.SetValue("Contact", settings.Contact);
                key.SetValue("HelpLink", settings.HelpLink.ToString());
                key.SetValue("HelpTelephone", settings.HelpTelephone);
                key.SetValue("URLInfoAbout", settings.AboutLink.ToString());
                key.SetValue("Language", (int)settings.LanguageLCID, RegistryValueKind.DWord);
                key.SetValue("UninstallString", settings.UninstallCommand.Expand());
                key.SetValue("QuietUninstallString", settings.SilentUninstallCommand.Expand());
                key.SetValue("ModifyPath", settings.ModifyPath.Expand());
                // The flags are inverted: AllowModify true writes NoModify 0, false writes 1;
                // NoRepair works the same way.
                key.SetValue("NoModify", settings.AllowModify ? 0 : 1, RegistryValueKind.DWord);
                key.SetValue("NoRepair", settings.AllowRepair ? 0 : 1, RegistryValueKind.DWord);
                // These four are written only when not null; an empty string is still written as
                // an empty value.
                SetOptional(key, "Comments", settings.Comments);
                SetOptional(key, "URLUpdateInfo", settings.UpdatesLink?.ToString());
                SetOptional(key, "InstallSource", settings.SourcePath?.Expand());
                SetOptional(key, "Readme", settings.ReadMePath?.Expand());
            }
            this.OnStepEnding(new StepEndingEventArgs(previousDirection));
        }

        /// <summary>
        /// Skips the value only on null, so callers pass null for "leave unset".
        /// </summary>
        private static void SetOptional(RegistryKey key, string name, string value)
        {
            if (value != null)
            {
                key.SetValue(name, value);
            }
        }

        public override string ToString()
        {
            // The settings' own text follows the base text on a new line.
            return base.ToString() + "\r\n" + settings;
        }
    }

    /// <summary>Deletes the suite's uninstall entry.</summary>
    internal class DeregisterARPStep : StepBase
    {
        private const string DESCRIPTION = "Unregistering the application.";

        private readonly string suiteID;

        internal DeregisterARPStep(string suiteID)
        {
            this.suiteID = suiteID;
        }

        public override string Description
        {
            get => string.IsNullOrWhiteSpace(this.stepDescription) ? DESCRIPTION : this.stepDescription;
        }

        internal override void Launch(WorkflowBase workflow, WorkflowDirection previousDirection)
        {
            Trace.WriteLine("In DeregisterARPStep.Launch");
            if (previousDirection != WorkflowDirection.Forward || ((this.Condition != null) && !this.Condition.Evaluate()))
            {
                this.OnStepEnding(new StepEndingEventArgs(previousDirection, TaskResult.Skip));
                return;
            }
            Program.Logger.Log.Info($"Deleting the uninstall entry {suiteID}.");
            // The false argument makes a missing key no error, so deregistering an unregistered
            // suite, or deregistering twice, still ends normally.
            Registry.LocalMachine.DeleteSubKeyTree(ARPSettings.UNINSTALL_KEY_PATH + @"\" + suiteID, false);
            this.OnStepEnding(new StepEndingEventArgs(previousDirection));
        }

        public override string ToString()
        {
            // The suite ID follows the base text on a new line.
            return base.ToString() + "\r\nSuite ID: " + suiteID;
        }
    }
}
