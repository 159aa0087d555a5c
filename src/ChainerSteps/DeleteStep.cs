/*
 * Deletes a suite's list of files and folders when the workflow moves forward and the condition
 * holds. Each token path is expanded and resolved against the suites folder, then removed after
 * read-only flags are cleared on it and on everything beneath it. A failure on one item is logged
 * and the rest are still tried, so the step always ends normally when it runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using Garletor.Tools.Common;

namespace Garletor.Tools.Chainer.ChainerSteps
{
    /// <summary>
    /// Deletes files and folders. A relative path is taken from the suite's folder; what can't be
    /// deleted is logged and left.
    /// </summary>
    internal class DeleteStep : StepBase
    {
        private const string DESCRIPTION = "Deleting files.";
        private const string REPORT_DELETE_ERROR = "Couldn't delete '{0}'. {1}";

        private readonly IList<TokenString> files;

        internal DeleteStep(IList<TokenString> filesToDelete)
        {
            Trace.WriteLine("DeleteStep.DeleteStep");
            this.files = filesToDelete ?? throw new ArgumentNullException(nameof(filesToDelete));
        }

        public override string Description
        {
            get => string.IsNullOrWhiteSpace(this.stepDescription) ? DESCRIPTION : this.stepDescription;
        }

        internal override void Launch(WorkflowBase workflow, WorkflowDirection previousDirection)
        {
            Trace.WriteLine("In DeleteStep.Launch");
            // Only forward with a true or absent condition; otherwise the step reports Skip.
            if (previousDirection == WorkflowDirection.Forward && ((this.Condition == null) || (this.Condition.Evaluate())))
            {
                foreach (TokenString file in this.files)
                {
                    // Paths are handled one at a time, and Delete never throws, so a failure on
                    // one item never stops the items after it.
                    Delete(new PathString(file.Expand()).Resolve(new FileSpy().SpecialFolderPath(FileSpy.SpecialFolder.SuitesDirectory)));
                }
                this.OnStepEnding(new StepEndingEventArgs(previousDirection));
            }
            else
            {
                this.OnStepEnding(new StepEndingEventArgs(previousDirection, TaskResult.Skip));
            }
            Trace.WriteLine("Out DeleteStep.Launch");
        }

        private static void Delete(PathString path)
        {
            try
            {
                // An existing folder gets a DirectoryInfo; anything else gets a FileInfo, so a
                // path that is missing altogether ends with Exists false and returns quietly.
                FileSystemInfo item = Directory.Exists(path.ToString())
                    ? (FileSystemInfo)new DirectoryInfo(path.ToString())
                    : new FileInfo(path.ToString());
                if (!item.Exists)
                {
                    return;
                }
                Program.Logger.Log.Info($"Deleting '{path}'.");
                // The &= ~ clears only the read-only bit and leaves the other attributes as they
                // were; a read-only item would otherwise make the delete fail.
                Action<FileSystemInfo> makeWritable = info => info.Attributes &= ~FileAttributes.ReadOnly;
                makeWritable(item);
                if (item is DirectoryInfo directory)
                {
                    // The whole tree is made writable first, so the recursive delete meets no
                    // read-only file or folder inside.
                    FileTreeWalk(directory, makeWritable, true);
                    directory.Delete(true);
                }
                else
                {
                    item.Delete();
                }
            }
            catch (Exception e)
            {
                // The error is logged and not rethrown, so the step still reports its normal
                // result.
                Program.Logger.Log.Error(string.Format(REPORT_DELETE_ERROR, path, e.Message));
            }
        }

        /// <summary>
        /// Applies the action to every file and folder below the directory; to those of its
        /// subfolders too when recursive.
        /// </summary>
        internal static void FileTreeWalk(DirectoryInfo directory, Action<FileSystemInfo> action, bool recursive)
        {
            // The action runs on each item before its contents are visited: for a folder holding
            // a\b.txt, a is handled, then a\b.txt.
            foreach (FileSystemInfo item in directory.GetFileSystemInfos())
            {
                action(item);
                if (recursive && item is DirectoryInfo subdirectory)
                {
                    FileTreeWalk(subdirectory, action, true);
                }
            }
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine($"{this.GetType().FullName}:");
            sb.AppendLine($"Base: {base.ToString()}");
            foreach (TokenString file in this.files)
            {
                sb.AppendLine($"File: {file}");
            }
            return sb.ToString().Trim();
        }
    }
}
