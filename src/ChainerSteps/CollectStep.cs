/*
 * Runs a suite-supplied data-collection page. The collector class is loaded by name from an
 * assembly whose path is expanded and resolved against the suites folder. The step's parameters
 * are pushed as a frame onto the shared static Store only while the collector runs, and the
 * collector's answer picks how the workflow moves on. Store must be assigned before any
 * CollectStep is launched.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using Garletor.Tools.Chainer.Customisation;
using Garletor.Tools.Common;

namespace Garletor.Tools.Chainer.ChainerSteps
{
    /// <summary>
    /// A data-collection page written by the suite's author: a DataCollector class in an assembly
    /// that the suite names. What it writes goes to the suite's data store; its parameters are
    /// there for it while it runs.
    /// </summary>
    internal class CollectStep : StepBase
    {
        private const string DESCRIPTION = "Collecting information.";

        private readonly string className;
        private readonly TokenString collectorFile;
        private readonly SymbolTableFrame parameters;

        /// <summary>The suite's data store.</summary>
        internal static SymbolTableStack Store { get; set; }

        internal CollectStep(string className, TokenString collectorFile, SymbolTableFrame parameters)
        {
            Trace.WriteLine("CollectStep.CollectStep");
            this.className = className ?? throw new ArgumentNullException(nameof(className));
            this.collectorFile = collectorFile ?? throw new ArgumentNullException(nameof(collectorFile));
            this.parameters = parameters ?? throw new ArgumentNullException(nameof(parameters));
        }

        public override string Description
        {
            get => string.IsNullOrWhiteSpace(this.stepDescription) ? DESCRIPTION : this.stepDescription;
        }

        internal override void Launch(WorkflowBase workflow, WorkflowDirection previousDirection)
        {
            Trace.WriteLine("In CollectStep.Launch");
            // Unlike the other steps there is no direction check, so the page runs again when the
            // user comes back onto it.
            if ((this.Condition != null) && !this.Condition.Evaluate())
            {
                this.OnStepEnding(new StepEndingEventArgs(previousDirection, TaskResult.Skip));
                return;
            }
            // A relative collector path is taken from the suites folder; an absolute one is kept,
            // and both lose "." and "..".
            PathString file = new PathString(this.collectorFile.Expand()).Resolve(new FileSpy().SpecialFolderPath(FileSpy.SpecialFolder.SuitesDirectory));
            // CreateInstance gives null when the assembly has no type of that name, which becomes
            // a TypeLoadException; a type that isn't a DataCollector fails at the cast instead.
            DataCollector collector = (DataCollector)Assembly.LoadFrom(file.ToString()).CreateInstance(this.className)
                ?? throw new TypeLoadException($"The class {this.className} could not be created from {file}.");
            CollectorAnswer answer;
            // The push and pop are paired by the finally block, so Store stays balanced even when
            // Collect throws.
            Store.PushFrame(this.parameters);
            try
            {
                answer = collector.Collect(workflow.Framework, Store);
            }
            finally
            {
                Store.PopFrame();
            }
            Program.Logger.Log.Info($"Collector {this.className} answered {answer}.");
            // Cancel ends the step with a Cancel result, Back sends the workflow backward, and any
            // other answer sends it forward.
            this.OnStepEnding(answer == CollectorAnswer.Cancel
                ? new StepEndingEventArgs(TaskResult.Cancel)
                : new StepEndingEventArgs(answer == CollectorAnswer.Back ? WorkflowDirection.Backward : WorkflowDirection.Forward));
            Trace.WriteLine("Out CollectStep.Launch");
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine($"{this.GetType().FullName}:");
            sb.AppendLine($"Base: {base.ToString()}");
            sb.AppendLine($"Collector: {this.className} in {this.collectorFile}");
            return sb.ToString().Trim();
        }
    }
}
