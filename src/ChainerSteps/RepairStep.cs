/*
 * Wraps an InstallerPackage as a workflow step that repairs it when the workflow moves forward and
 * its condition is null or true. Launch initialises the package UI, runs Repair, always cleans the
 * UI up, then reads the package's Result and raises the StepEnding event inherited from StepBase.
 * A false condition reports Skip, and a backward move repairs nothing and reports Success.
 */
using System;
using System.Diagnostics;
using System.Text;
using Garletor.Tools.Common;
using log4net;

namespace Garletor.Tools.Chainer.ChainerSteps
{
    /// <summary>
    /// Represents a step where an installer package is repaired. 
    /// </summary>
    /// <remarks>A step holds data about the action to take in a installation. 
    /// It does not execute the actual step.</remarks>
    internal class RepairStep : StepBase
    {
        #region - Properties & fields -
        private readonly InstallerPackage package;

        private const string DESCRIPTION = "Repairing {0}";

        #endregion

        /// <summary>
        /// Ctor. Creates a RepairStep representing the given InstallerPackage.
        /// </summary>
        /// <param name="packageToRun">The package to repair.</param>
        internal RepairStep(InstallerPackage packageToRun)
        {
            Trace.WriteLine("RepairStep.RepairStep");

            if (packageToRun == null)
            {
                throw new ArgumentNullException(nameof(packageToRun));
            }

            this.package = packageToRun;
        }

        #region - StepBase overrides -
        public override string Description
        {
            // Whitespace-only descriptions count as unset, so the package name is formatted into
            // DESCRIPTION instead; for example, a package named Tools gives "Repairing Tools".
            get => string.IsNullOrWhiteSpace(this.stepDescription) ? 
                string.Format(RepairStep.DESCRIPTION, this.package.Name) :
                this.stepDescription;
        }
        
        internal override void Launch(WorkflowBase workflow, WorkflowDirection previousDirection)
        {
            Trace.WriteLine("In RepairStep.Launch");
            // Stays Success when the step is reached moving backward, because that path skips the
            // whole block below.
            TaskResult packageResult = TaskResult.Success;
            if (previousDirection == WorkflowDirection.Forward) // We're moving forward through the work flow.
            {
                if ((this.Condition == null) || (this.Condition.Evaluate()))
                {
                    Trace.WriteLine($"Repairing package {this.package.Name}.");
                    try
                    {
                        this.package.UI.Initialise(workflow, workflow.Framework);
                        this.package.Repair();
                    }
                    finally
                    {
                        // Runs even if Repair throws, but the exception then escapes Launch and
                        // StepEnding is not raised.
                        this.package.UI.CleanUp(workflow);
                    }
                    // The outcome is read from the package after Repair, not returned by it.
                    packageResult = this.package.Result;
                }
                else
                {
                    Trace.WriteLine($"Not repairing package {this.package.Name}. Condition is false");
                    packageResult = TaskResult.Skip;
                }
            }
            // Passes the incoming direction on so the workflow can choose its next move.
            this.OnStepEnding(new StepEndingEventArgs(previousDirection, packageResult));
            Trace.WriteLine("Out RepairStep.Launch");
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine($"{this.GetType().FullName}:");
            sb.AppendLine($"Base: {base.ToString()}");
            sb.AppendLine($"Package: {this.package.ToString()}");
            // Trim drops the newline left by the final AppendLine.
            return sb.ToString().Trim();
        }
        #endregion
    }
}
