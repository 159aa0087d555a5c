/*
 * Runs one operation of an installer package as a workflow step. PackageStep holds the package and
 * the step's Launch sequence, and each subclass supplies only Perform and its description pattern.
 * The package UI is set up before the operation and cleaned up after it even on failure. The step
 * then reports the package's own Result as its result.
 */
using System;
using System.Diagnostics;
using System.Text;
using Garletor.Tools.Common;

namespace Garletor.Tools.Chainer.ChainerSteps
{
    /// <summary>
    /// Represents a step where one operation of an installer package runs, as RepairStep does
    /// for a repair.
    /// </summary>
    internal abstract class PackageStep : StepBase
    {
        protected readonly InstallerPackage package;

        /// <summary>
        /// A format pattern; {0} is replaced with the package name.
        /// </summary>
        private readonly string description;

        protected PackageStep(InstallerPackage packageToRun, string description)
        {
            this.package = packageToRun ?? throw new ArgumentNullException(nameof(packageToRun));
            this.description = description;
        }

        public override string Description
        {
            // With pattern "Installing {0}" and a package named Tools this gives "Installing
            // Tools".
            get => string.IsNullOrWhiteSpace(this.stepDescription) ?
                string.Format(this.description, this.package.Name) :
                this.stepDescription;
        }

        /// <summary>The package's operation.</summary>
        protected abstract void Perform();

        internal override void Launch(WorkflowBase workflow, WorkflowDirection previousDirection)
        {
            Trace.WriteLine($"In {this.GetType().Name}.Launch");
            TaskResult packageResult = TaskResult.Success;
            // Moving backward runs nothing, and packageResult keeps its initial Success.
            if (previousDirection == WorkflowDirection.Forward)
            {
                if ((this.Condition == null) || (this.Condition.Evaluate()))
                {
                    try
                    {
                        // If Perform throws, CleanUp still runs, but the exception then leaves
                        // Launch and OnStepEnding is not raised.
                        this.package.UI.Initialise(workflow, workflow.Framework);
                        this.Perform();
                    }
                    finally
                    {
                        this.package.UI.CleanUp(workflow);
                    }
                    // The result is read from the package after its operation and its UI clean-up.
                    packageResult = this.package.Result;
                }
                else
                {
                    Trace.WriteLine($"Not running package {this.package.Name}. Condition is false");
                    // A false condition only skips; the workflow keeps its direction.
                    packageResult = TaskResult.Skip;
                }
            }
            this.OnStepEnding(new StepEndingEventArgs(previousDirection, packageResult));
            Trace.WriteLine($"Out {this.GetType().Name}.Launch");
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

    /// <summary>Represents a step where an installer package is installed.</summary>
    internal class InstallStep : PackageStep
    {
        internal InstallStep(InstallerPackage packageToRun) : base(packageToRun, "Installing {0}")
        {
        }

        protected override void Perform() => this.package.Install();
    }

    /// <summary>Represents a step where an installer package is removed.</summary>
    internal class RemoveStep : PackageStep
    {
        internal RemoveStep(InstallerPackage packageToRun) : base(packageToRun, "Removing {0}")
        {
        }

        protected override void Perform() => this.package.Remove();
    }
}
