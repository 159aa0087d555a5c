using System.Diagnostics;
using Garletor.Tools.Chainer.Customisation;
using Garletor.Tools.Common;
using log4net;

namespace Garletor.Tools.Chainer.ChainerSteps
{
    /// <summary>
    /// A step the Chainer uses to report an error where a workflow does not contain a step to execute.
    /// 
    /// </summary>
    /// <remarks>This step doesn't do anything. It should not be used from other chainers as it isn't guaranteed that the interface
    /// will be maintained between releases of the chainer. 
    /// 
    /// It should type 'This is Test step doing nothing.' in the Command Promt, when run from a chainer's XML file.</remarks>
    internal class TestStep : StepBase
    { 
        #region - Step overrides -

        /// <summary>
        /// Null or empty falls back to "Test Step"; whitespace is kept.
        /// </summary>
        public override string Description
        {
            get => string.IsNullOrEmpty(this.stepDescription) ? "Test Step" : this.stepDescription;
        }

        internal override void Launch(WorkflowBase workflow, WorkflowDirection previousDirection)
        {
            Trace.WriteLine("In TestStep.Launch");
            if ((this.Condition == null) || (this.Condition.Evaluate()))
            {
                // Reported only at the expert verbose level, but always logged, at Fatal level so
                // it shows up under any log threshold.
                Program.Interface.ReportAtLevel(UserInterfaceLevel.ExpertVerbose, "This is Test step doing nothing.");
                Program.Logger.Log.Fatal("This is Test step doing nothing.");
                // Ends with the previous direction and the default result of the args, with no
                // package result.
                this.OnStepEnding(new StepEndingEventArgs(previousDirection));
            }
            else
            {
                this.OnStepEnding(new StepEndingEventArgs(previousDirection, TaskResult.Skip));
            }
            Trace.WriteLine("Out TestStep.Launch");
        }
        #endregion
    }
}
