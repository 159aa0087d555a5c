/*
 * Ends the workflow early when it has recorded that a reboot is needed, it is moving forward and
 * the condition holds. The step stops the workflow and then ends with a success result; in every
 * other case it reports Skip.
 */
using System.Diagnostics;
using Garletor.Tools.Common;

namespace Garletor.Tools.Chainer.ChainerSteps
{
    /// <summary>
    /// Ends the workflow when a step before it needs a reboot, so that the restart question
    /// follows; otherwise it is skipped.
    /// </summary>
    internal class RebootIfRequiredStep : StepBase
    {
        private const string DESCRIPTION = "Checking whether a restart is required.";

        public override string Description
        {
            get => string.IsNullOrWhiteSpace(this.stepDescription) ? DESCRIPTION : this.stepDescription;
        }

        internal override void Launch(WorkflowBase workflow, WorkflowDirection previousDirection)
        {
            Trace.WriteLine("In RebootIfRequiredStep.Launch");
            // Going backward never stops the workflow, even when a reboot is pending.
            if (previousDirection == WorkflowDirection.Forward && workflow.RebootIsRequired &&
                ((this.Condition == null) || (this.Condition.Evaluate())))
            {
                Program.Logger.Log.Info("A restart is required: the workflow ends here.");
                workflow.Stop();
                this.OnStepEnding(new StepEndingEventArgs(previousDirection, new TaskResult(TaskResultTypes.Success, true)));
            }
            else
            {
                this.OnStepEnding(new StepEndingEventArgs(previousDirection, TaskResult.Skip));
            }
        }
    }
}
