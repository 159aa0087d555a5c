using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Garletor.Tools.Common;
using log4net;

namespace Garletor.Tools.Chainer.ChainerSteps
{
    /// <summary>
    /// Represents a RunStep that removes the chainer and associated resources in
    /// the folder the chainer is run from.
    /// </summary>
    internal class SelfDestructStep : StepBase
    {
        #region - Properties & fields -
        private const string DESCRIPTION = "Cleaning up installation files.";

        /// <summary>
        /// Shown when the startup folder is a drive root, where wiping the folder would wipe the
        /// whole drive.
        /// </summary>
        private const string REPORT_ROOT_CLEAN_UP = "Wont self-clean. Containing directory is a root or UNC path.";
        private const string REPORT_DELETE_ERROR = "Couldn't delete '{0}' to clean up. {1}";
        private const string REPORT_MAKE_WRITABLE_ERROR = "Couldn't remove read-only attribute from '{0}' for clean-up. {1}";
        private const string REPORT_NO_PENDING_DELETE = "Unable to schedule clean up of Chainer file '{0}'.";

        #endregion

        #region - StepBase overrides -

        public override string Description
        {
            get => string.IsNullOrWhiteSpace(this.stepDescription) ? DESCRIPTION : this.stepDescription;
        }

        /// <summary>
        /// Unlike the other steps this ignores the direction, so it also cleans up when the
        /// workflow is moving backward.
        /// </summary>
        internal override void Launch(WorkflowBase workflow, WorkflowDirection previousDirection)
        {
            Trace.WriteLine("In SelfDestruct.Launch");
            if ((this.Condition == null) || (this.Condition.Evaluate()))
            {
                Program.Logger.Log.Info("Self-cleaning.");
                this.Nuke();
                // The second argument of the Success result is passed as true here, unlike the
                // other steps' results.
                this.OnStepEnding(new StepEndingEventArgs(previousDirection, new TaskResult(TaskResultTypes.Success, true)));
            }
            else
            {
                Program.Logger.Log.Info("Not self-cleaning. Condition is false.");
                this.OnStepEnding(new StepEndingEventArgs(previousDirection, TaskResult.Skip));
            }
            Trace.WriteLine("Out SelfDestruct.Launch");
        }

        #endregion

        /// <summary>
        /// Deletes the containing folder and all of its subfolders and contents - including the
        /// Chainer.
        /// If files cannot be deleted immediately, deletion is arranged for the next reboot.
        /// </summary>
        /// <remarks>The folder containing the Chainer must be the one that was working directory
        /// when the Chainer was started.</remarks>
        private void Nuke()
        {
            Trace.WriteLine("In SelfDestruct.Nuke");
            PathString containerFolder = new PathString(Application.StartupPath);
            // Guard against deleting everything on a drive root; nothing is removed or scheduled
            // in that case.
            if (containerFolder.IsRootDirectory)
            {
                // If the person running the Chainer is a sloppy programmer, they will want to
                // delete the Chainer using an absolute path. That will most often end up with a
                // UNC path to the Chainer executable, and that translates to a working directory
                // at root level... Whoops ... and disaster unless we cover it.
                Program.Logger.Log.Warn(REPORT_ROOT_CLEAN_UP);
                return;
            }
            // Read-only entries make Directory.Delete and File.Delete fail, so attributes are
            // cleared first; a failure here is only logged and deletion is still attempted.
            try
            { // Make this directory and its contents writable.
                Action<FileSystemInfo> fixAttribute = (fsInfo) =>
                {
                    if ((fsInfo.Attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                    {
                        // Only the read-only bit is cleared; other attributes are kept.
                        fsInfo.Attributes = fsInfo.Attributes & ~FileAttributes.ReadOnly;
                    }
                };
                DeleteStep.FileTreeWalk(new DirectoryInfo(containerFolder.ToString()), fixAttribute, true);
            }
            catch (Exception e)
            {
                Program.Logger.Log.Error(string.Format(REPORT_MAKE_WRITABLE_ERROR, containerFolder, e));
            }

            // Subfolders are removed first and recursively; a folder that fails is logged and left
            // behind, not scheduled for reboot.
            foreach (string subdir in Directory.GetDirectories((string) containerFolder))
            {
                try
                {
                    Directory.Delete(subdir, true);
                }
                catch (Exception e)
                {
                    Program.Logger.Log.Error(string.Format(REPORT_DELETE_ERROR, subdir, e));
                }
            }
            List<string> scheduleForDeletion = new List<string>();
            // Files still in use, such as the running executable, throw and are collected for
            // deletion at reboot instead of being dropped.
            foreach (string file in Directory.GetFiles((string) containerFolder))
            {
                try
                {
                    File.Delete(file);
                }
                catch (UnauthorizedAccessException)
                {/* The assembly executing the Chainer will be locked. It will
                    be deleted at the next opportunity. */
                    scheduleForDeletion.Add(file);
                }
                catch (IOException)
                {
                    scheduleForDeletion.Add(file);
                }
                catch (Exception e)
                {
                    Program.Logger.Log.Error(string.Format(REPORT_DELETE_ERROR, file, e));
                }
            }
            foreach (string sd in scheduleForDeletion)
            {
                // A null target with the delay flag asks Windows to delete the file at the next
                // reboot rather than move it.
                if (!MoveFileEx(sd, null, MoveFileFlags.MOVEFILE_DELAY_UNTIL_REBOOT))
                {
                    Program.Logger.Log.Error(string.Format(REPORT_NO_PENDING_DELETE, sd));
                }
            }
            // The folder is scheduled after its files so it is empty by the time the reboot
            // deletion reaches it.
            if (!MoveFileEx((string) containerFolder, null, MoveFileFlags.MOVEFILE_DELAY_UNTIL_REBOOT))
            {
                Program.Logger.Log.Error(string.Format(REPORT_NO_PENDING_DELETE, containerFolder));
            }
            Trace.WriteLine("Out SelfDestruct.Nuke");
        }

        public SelfDestructStep() : base() {}

        #region - Windows API and definitions -

        [Flags]
        private enum MoveFileFlags
        {
            MOVEFILE_REPLACE_EXISTING = 0x00000001,
            MOVEFILE_COPY_ALLOWED = 0x00000002,
            MOVEFILE_DELAY_UNTIL_REBOOT = 0x00000004,
            MOVEFILE_WRITE_THROUGH = 0x00000008,
            MOVEFILE_CREATE_HARDLINK = 0x00000010,
            MOVEFILE_FAIL_IF_NOT_TRACKABLE = 0x00000020
        }
        
        /// <summary>
        /// SetLastError lets the Win32 error code be read after a false return; here only the
        /// boolean is checked.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)] static extern bool MoveFileEx(
            string existingFileName, string newFileName, MoveFileFlags flags);

        #endregion Windows API and definitions

    }
}
