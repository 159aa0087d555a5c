/*
 * Sets the frame window to the state given to the step, in either direction, when the condition is
 * true or absent; otherwise the step reports Skip.
 */
using System.Diagnostics;
using System.Windows.Forms;
using Garletor.Tools.Common;

namespace Garletor.Tools.Chainer.ChainerSteps
{
    /// <summary>Sets the frame's window state: normal, minimised or maximised.</summary>
    internal class FrameStep : StepBase
    {
        private readonly FormWindowState state;

        internal FrameStep(FormWindowState state)
        {
            this.state = state;
        }

        public override string Description
        {
            // This step has no default text, so it shows an empty description unless the suite
            // gives one.
            get => string.IsNullOrWhiteSpace(this.stepDescription) ? "" : this.stepDescription;
        }

        internal override void Launch(WorkflowBase workflow, WorkflowDirection previousDirection)
        {
            Trace.WriteLine("In FrameStep.Launch");
            if ((this.Condition == null) || (this.Condition.Evaluate()))
            {
                // The window state changes before the step ends, so the next step already sees the
                // new frame.
                workflow.Framework.WindowState = this.state;
                this.OnStepEnding(new StepEndingEventArgs(previousDirection));
            }
            else
            {
                this.OnStepEnding(new StepEndingEventArgs(previousDirection, TaskResult.Skip));
            }
        }

        public override string ToString()
        {
            return base.ToString() + "\r\nState: " + this.state;
        }
    }
}
