using System;
using System.Diagnostics;
using System.Text;
using Garletor.Tools.Common;
using log4net;

namespace Garletor.Tools.Chainer.ChainerSteps
{
    /// <summary>
    /// A step that Terminates a workflow in an error state with a given reason.
    /// </summary>
    /// <remarks>Terminator is intended only as a last resort.
    /// If there is an alternative step that should execute after the failing one,
    /// use that instead.</remarks>
    internal class Terminator : StepBase
    {
        private readonly string reason;

        private const string DESCRIPTION = "Checking conditions";

        /// <summary>
        /// Ctor. Creates a termination step with the given reason for termination.
        /// </summary>
        /// <param name="terminationReason">The reason why the Chainer cannot proceed.</param>
        internal Terminator(string terminationReason) : base()
        {
            Trace.WriteLine("Terminator.Terminator");

            // Both null and empty are rejected because the reason becomes the error message of the
            // result.
            if (string.IsNullOrEmpty(terminationReason))
            {
                throw new ArgumentException("Reason for terminating must be given.");
            }
            this.reason = terminationReason;
        }

        #region - Step overrides -

        public override string Description
        {
            // Only an exact empty string falls back; whitespace is shown as is, unlike the Repair
            // step.
            get => this.stepDescription != "" ? this.stepDescription : DESCRIPTION;
        }

        internal override void Launch(WorkflowBase workflow, WorkflowDirection previousDirection)
        {
            Trace.WriteLine("In Terminator.Launch");
            StepEndingEventArgs eArgs = null;
            // Only forward progress can terminate; on a backward move the step is skipped so the
            // workflow can keep unwinding.
            if (previousDirection == WorkflowDirection.Forward) // We're moving forward through the work flow.
            {
                if ((this.Condition == null) || (this.Condition.Evaluate()))
                {
                    // This args constructor takes no direction; the error result alone drives the
                    // workflow.
                    eArgs = new StepEndingEventArgs(new TaskResult(new Error(this.reason)));
                    Trace.WriteLine($"Terminating because {this.reason}");
                }
                else
                {
                    eArgs = new StepEndingEventArgs(TaskResult.Skip);
                    Trace.WriteLine($"Not terminating because {this.reason}. Condition is false.");
                }
            }
            else
            {
                // Move back to the previous step.
                eArgs = new StepEndingEventArgs(TaskResult.Skip);
            }
            this.OnStepEnding(eArgs);
            Trace.WriteLine("Out Terminator.Launch");
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(this.GetType().FullName + ": ");
            sb.AppendLine("Base: " + base.ToString());
            sb.AppendLine("Reason: " + this.reason);
            return sb.ToString().Trim();
        }

        #endregion
    }
}
