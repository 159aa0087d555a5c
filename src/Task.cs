/*
 * Runs one setup operation as two workflows in sequence: data collection, then system alteration.
 * Before either runs, Perform blocks an installation that the tracker reports as a downgrade. It
 * also blocks a removal or repair unless the tracker reports the same suite. Result holds the
 * outcome of whichever step ran last. ReportOutcome then logs it and shows it to the user at a
 * level chosen by that outcome. TaskOperationNames maps each operation to a lowercase verb.
 */
namespace Garletor.Tools.Chainer
{
    using log4net.Core;
    using Garletor.Tools.Chainer.Customisation;
    using Garletor.Tools.Chainer.Workflows;
    using Garletor.Tools.Common;
    using System;
    using System.Diagnostics;
    using System.Text;
    using System.Windows.Forms;

    static class TaskOperationNames
    {
        /// <summary>
        /// Extension method, so it is called as op.Verb(). A value outside the four named members,
        /// such as an integer cast to the enum, gives an empty string.
        /// </summary>
        public static string Verb(this Task.TaskOperation op)
        {
            switch (op)
            {
                case Task.TaskOperation.Installation:
                    return "install";
                case Task.TaskOperation.Removal:
                    return "remove";
                case Task.TaskOperation.Repair:
                    return "repair";
                case Task.TaskOperation.RemoveOrRepair:
                    return "removeorrepair";
                default:
                    return "";
            }
        }
    }

    class Task
    {
        internal enum TaskOperation
        {
            Installation,
            Removal,
            Repair,
            RemoveOrRepair,
        }

        /// <summary>
        /// Stays null until Perform runs, which is why ToString reads it with the null-conditional
        /// operator.
        /// </summary>
        internal TaskResult Result;

        private const string REPORT_TASK_SUCCESS = "Setup has completed successfully.";
        private const string REPORT_TASK_CANCELLED = "Setup was cancelled.";
        private const string REPORT_TASK_ERROR = "Setup did not complete. The error is:\r\n";
        private const string REPORT_EMPTY_NAME = "A task's name cannot be blank.";
        private const string REPORT_DOWNGRADE_DISALLOWED = "Setup has detected a higher version of this product already installed. If you still wish to install this version, you must remove the other version first.";
        private const string REPORT_SAME_SUITE_REQUIRED = "Setup has detected a different version of this product already installed. If you still wish to remove or repair that version, you must use that version's installer.";

        protected readonly DataCollectionWorkflow dataCollection;
        protected readonly SystemAlterationWorkflow systemAlteration;

        internal Task(TaskOperation operationToPerform, DataCollectionWorkflow dcWorkflow, SystemAlterationWorkflow saWorkflow)
        {
            Trace.WriteLine("Task.Task");
            // Both workflows are required. A null for either throws before Operation is set.
            dataCollection = dcWorkflow ?? throw new ArgumentNullException(nameof(dcWorkflow));
            systemAlteration = saWorkflow ?? throw new ArgumentNullException(nameof(saWorkflow));
            Operation = operationToPerform;
        }

        internal TaskOperation Operation { get; }

        internal virtual void Perform(Suite suite)
        {
            Trace.WriteLine("In Task.Perform");
            // RemoveOrRepair is subject to neither check and goes straight to the workflows.
            if (Operation == TaskOperation.Installation && Program.Tracker.IsSuiteDowngrading())
            {
                Result = new TaskResult(new Error(REPORT_DOWNGRADE_DISALLOWED));
            }
            else if ((Operation == TaskOperation.Removal || Operation == TaskOperation.Repair) && !Program.Tracker.IsSuiteSame())
            {
                Result = new TaskResult(new Error(REPORT_SAME_SUITE_REQUIRED));
            }
            else
            {
                // System alteration runs only when data collection was neither cancelled nor
                // failed. Its result then replaces the data collection result.
                dataCollection.Run();
                Result = dataCollection.Result;
                if (!Result.Cancelled && Result.TaskError.IsEmpty)
                {
                    systemAlteration.Run();
                    Result = systemAlteration.Result;
                }
            }

            // Runs on every path, including the two refusals, so a blocked downgrade is reported
            // as an error like any other.
            ReportOutcome();
            Trace.WriteLine("Out Task.Perform");
        }

        /// <summary>
        /// Expects Result to be set. Cancellation is checked before errors, so a cancelled result
        /// is only logged as fatal and is never passed to the interface.
        /// </summary>
        protected void ReportOutcome()
        {
            if (Result.Cancelled)
            {
                Program.Logger.Log.Fatal(REPORT_TASK_CANCELLED);
            }
            else if (!Result.TaskError.IsEmpty)
            {
                // The error text goes to the interface at the More level and to the log. Success
                // goes to the interface at the Responses level.
                Program.Interface.ReportAtLevel(UserInterfaceLevel.More, REPORT_TASK_ERROR + Result.TaskError.ToString("S", null));
                Program.Logger.Log.Fatal(REPORT_TASK_ERROR + Result.TaskError.ToString("S", null));
            }
            else
            {
                Program.Interface.ReportAtLevel(UserInterfaceLevel.Responses, REPORT_TASK_SUCCESS);
                Program.Logger.Log.Info(REPORT_TASK_SUCCESS);
            }
        }

        public override string ToString()
        {
            StringBuilder s = new StringBuilder();
            s.AppendLine(GetType().FullName);
            s.AppendLine("Type: " + Operation.ToString());
            // Prints an empty result section when Perform has not yet run.
            s.AppendLine("Result:\r\n" + Result?.ToString());
            s.AppendLine("Data Collection Stage:");
            s.AppendLine(dataCollection.ToString());
            s.AppendLine();
            s.AppendLine("System Alteration Stage:");
            s.AppendLine(systemAlteration.ToString());
            return s.ToString().Trim();
        }
    }
}
