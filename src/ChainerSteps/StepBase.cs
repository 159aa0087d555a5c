using System;
using System.Diagnostics;
using System.Text;

namespace Garletor.Tools.Chainer.ChainerSteps
{
    /// <summary>
    /// Abstract base class for implementations of <see cref="IStep"/>.
    /// </summary>
    /// <remarks>
    /// May enable the in-line implentation of <see cref="IStep"/> in a later version.
    /// </remarks>
    internal abstract class StepBase : IStep
    {
        #region Properties & fields

        /// <summary>
        /// Overrides in the steps supply a default text when this is empty, so setting an empty or
        /// whitespace string restores the default.
        /// </summary>
        public virtual string Description
        {
            get => this.stepDescription;

            set => this.stepDescription = value;
        }
        
        /// <summary>
        /// Enables the Chainer to display the step's description when executing this step.
        /// Defaults to <c>true</c>.
        /// </summary>
        public bool ShowInProgress { get; set; } = true;

        /// <summary>
        /// A null condition means the step always runs, as ToString reports with "always".
        /// </summary>
        protected internal Expression<bool> Condition { get; set; }

        /// <summary>
        /// Starts empty, not null, so the override checks for an empty string work without a null
        /// check.
        /// </summary>
        protected string stepDescription = "";

        #endregion

        #region - IStep implementation -

        /// <summary>
        /// The method called when the Chainer reaches this step in executing a workflow.
        /// </summary>
        /// <param name="workflow">The workflow executing this step.</param>
        /// <param name="previousDirection">The direction in the workflow the last step
        /// completed moved in.</param>
        /// <remarks>The StepEnding event is raised at the end to pass the direction to
        /// take the workflow in to the next step.</remarks>
        internal abstract void Launch(WorkflowBase workflow, WorkflowDirection previousDirection);

        /// <summary>
        /// Raised at the end of execution of this step to inform the workflow of
        /// the direction to take in executing the next step. 
        /// </summary>
        internal event EventHandler<StepEndingEventArgs> StepEnding;

        #endregion

        #region - StepBase protected methods -

        protected virtual void OnStepEnding(StepEndingEventArgs e)
        {
            Trace.WriteLine("In Step.OnStepEnding");
            // With no subscriber the step ends silently and the workflow is never told where to go
            // next.
            this.StepEnding?.Invoke(this, e);
            Trace.WriteLine("Out Step.OnStepEnding");
        }

        #endregion

        #region - Object members -

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(this.GetType().FullName + ":");
            sb.AppendLine("Description: " + this.Description);
            // The condition is shown only in text form, not evaluated, so ToString has no side
            // effects.
            sb.AppendLine("Run when ? " + (this.Condition == null ? "always" : this.Condition.ToString()));
            return sb.ToString().Trim();
        }

        #endregion
    }
}
