using System;
using System.Diagnostics;
using System.Text;
using Garletor.Tools.Common;

namespace Garletor.Tools.Chainer.ChainerSteps
{
    /// <summary>
    /// Represents a step where an installer package is removed.
    /// </summary>
    internal class RemoveStep : StepBase
    {
        private readonly InstallerPackage package;

        private const string DESCRIPTION = "Removing {0}";

        internal RemoveStep(InstallerPackage packageToRun)
        {
            Trace.WriteLine("RemoveStep.RemoveStep");
            this.package = packageToRun ?? throw new ArgumentNullException(nameof(packageToRun));
        }

        public override string Description
        {
            get => string.IsNullOrWhiteSpace(this.stepDescription) ?
                string.Format(DESCRIPTION, this.package.Name) :
                this.stepDescription;
        }

        internal override void Launch(WorkflowBase workflow, WorkflowDirection previousDirection)
        {
            Trace.WriteLine("In RemoveStep.Launch");
            TaskResult packageResult = TaskResult.Success;
            if (previousDirection == WorkflowDirection.Forward)
            {
                if ((this.Condition == null) || (this.Condition.Evaluate()))
                {
                    try
                    {
                        this.package.UI.Initialise(workflow, workflow.Framework);
                        this.package.Remove();
                    }
                    finally
                    {
                        this.package.UI.CleanUp(workflow);
                    }
                    packageResult = this.package.Result;
                }
                else
                {
                    Trace.WriteLine($"Not removing package {this.package.Name}. Condition is false");
                    packageResult = TaskResult.Skip;
                }
            }
            this.OnStepEnding(new StepEndingEventArgs(previousDirection, packageResult));
            Trace.WriteLine("Out RemoveStep.Launch");
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine($"{this.GetType().FullName}:");
            sb.AppendLine($"Base: {base.ToString()}");
            sb.AppendLine($"Package: {this.package.ToString()}");
            return sb.ToString().Trim();
        }
    }
}
