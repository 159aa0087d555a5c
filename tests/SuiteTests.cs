/*
 * Loads suites in-process with Machine.LoadSuite and performs their tasks directly. Tests check
 * the result, the data store, files written by /bin/sh packages, the tracking file and the
 * uninstall key. ScriptedPage is the collector that Collect steps load from this assembly. Each
 * test fills its static queue of answers, and its static list records the pages shown. The
 * constructor clears both and deletes the tracking file, so every test starts with no suite
 * registered. Track writes a tracking file before a test and Registered reads it back, while one
 * test builds its workflows by hand with Ending steps.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Garletor.Tools.Chainer.ChainerSteps;
using Garletor.Tools.Chainer.Customisation;
using Garletor.Tools.Chainer.Workflows;
using Garletor.Tools.Common;
using Microsoft.Win32;
using Xunit;

namespace Garletor.Tools.Chainer.Tests
{
    /// <summary>
    /// A suite's collector page, run by Collect steps: it records the page named by its step's
    /// Page parameter, writes Word into the data store and gives the next scripted answer.
    /// </summary>
    public class ScriptedPage : DataCollector
    {
        /// <summary>
        /// Shared by all instances. A test enqueues one answer for every page it expects to be
        /// shown, because Dequeue throws on an empty queue.
        /// </summary>
        public static readonly Queue<CollectorAnswer> Answers = new Queue<CollectorAnswer>();
        /// <summary>
        /// Every Page value in the order shown, including pages shown again after Back.
        /// </summary>
        public static readonly List<string> Pages = new List<string>();

        public CollectorAnswer Collect(UIFramework frame, SymbolTable dataStore)
        {
            // Page comes from the step's own Set parameter; for example, Collect("p") gives p.
            Pages.Add((string)dataStore["Page"]);
            dataStore["Word"] = "collected by " + dataStore["Page"];
            return Answers.Dequeue();
        }
    }

    /// <summary>
    /// The suite file, its tasks, their two workflows and the steps, through suites loaded by
    /// Suite and tasks performed as the program performs them.
    /// </summary>
    public class SuiteTests : IDisposable
    {
        /// <summary>
        /// Comments and AllowRepair show up in the uninstall key, as Comments and as a NoRepair of
        /// 0.
        /// </summary>
        private const string Registration = "<SystemRegistration Name='Test Suite' Publisher='Garletor' Contact='Support' HelpTelephone='555-0100' "
            + "HelpLink='http://example.com/help' AboutLink='http://example.com/' Language='1033' Comments='Tested' AllowRepair='true' />";
        /// <summary>
        /// Default for Word, written as a quoted string expression. Mark writes "stored" when no
        /// collector changes it.
        /// </summary>
        private const string Store = "<Set Name='Word'>\"stored\"</Set>";
        private const string UninstallKey = ARPSettings.UNINSTALL_KEY_PATH + @"\TestSuite";

        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own Machine, which
        /// Dispose disposes.
        /// </summary>
        private readonly Machine machine = new Machine();

        public SuiteTests()
        {
            // Registered needs a tracking file free of earlier runs. Track writes a fresh one when
            // a test needs a prior registration.
            File.Delete(Machine.TrackingFile);
            ScriptedPage.Answers.Clear();
            ScriptedPage.Pages.Clear();
        }

        public void Dispose()
        {
            machine.Dispose();
        }

        private string Out => Path.Combine(machine.Folder, "out.txt");

        /// <summary>
        /// Mark writes the data store's Word into out.txt through the [W] placeholder, so whether
        /// out.txt exists shows whether alteration ran.
        /// </summary>
        private string Package => "<ExecutablePackage Name='Mark'><File>/bin/sh</File><Installation>"
            + $"<Command>/bin/sh -c \"echo [W] > '{Out}'\"<DataRef Name='W' Item='Word'/></Command></Installation></ExecutablePackage>";

        private static string Collect(string page)
        {
            // A Collect step that loads ScriptedPage from this assembly's file and sets its Page
            // parameter to page.
            return $"<Collect><CollectorFile Class='{typeof(ScriptedPage).FullName}'>{typeof(ScriptedPage).Assembly.Location}</CollectorFile>"
                + $"<Set Name='Page'>\"{page}\"</Set></Collect>";
        }

        private static Task Perform(Suite suite, Task.TaskOperation operation)
        {
            Task task = suite.GetTask(operation);
            task.Perform(suite);
            return task;
        }

        private static bool Registered(string version)
        {
            // True when the tracking file has TestSuite at exactly this version.
            return XDocument.Load(Machine.TrackingFile).Descendants("Suite")
                .Any(s => (string)s.Attribute("Id") == "TestSuite" && (string)s.Attribute("Version") == version);
        }

        private static string Track(string version)
        {
            // Writes a tracking file holding ^PHANTOM^ and TestSuite at version, then returns its
            // text so a test can later check that the file is unchanged byte for byte.
            Directory.CreateDirectory(Path.GetDirectoryName(Machine.TrackingFile));
            string tracking = "<?xml version='1.0' encoding='UTF-8' standalone='yes'?><Tracker Version='1.0'><Suite Id='^PHANTOM^' Version='1.0.0' />"
                + $"<Suite Id='TestSuite' Version='{version}' /></Tracker>";
            File.WriteAllText(Machine.TrackingFile, tracking);
            return tracking;
        }

        /// <summary>
        /// Each row edits SuiteXml output by string replacement, so part must occur in that output.
        /// Loading must then throw, with message at the start of the error.
        /// </summary>
        [Theory]
        [InlineData("<Packages>", "<Packages><Frobnicate/>", "The suite file is invalid according to the XSD")]
        [InlineData("SchemaVersion='1.8'", "SchemaVersion='1.9'", "The suite file is of a higher version than this Chainer version can handle.")]
        public void BadSuiteFileIsRefused(string part, string replacement, string message)
        {
            string xml = Machine.SuiteXml(registration: Registration).Replace(part, replacement);
            SuiteLoadException e = Assert.Throws<SuiteLoadException>(() => machine.LoadSuite(xml));
            Assert.StartsWith(message, e.Message);
        }

        /// <summary>
        /// Each row gives the data collection, the scripted answer, the text Mark should write and
        /// the expected error reason. With no collection, Mark writes the stored default. Forward
        /// lets the collector's Word through. Cancel stops before alteration and marks the task
        /// cancelled. A Terminate ends the task with its reason before the page is shown, and does
        /// not count as a cancel. A Terminate whose condition is false is skipped.
        /// </summary>
        [Theory]
        [InlineData("", CollectorAnswer.Forward, "stored", null)]
        [InlineData("<DataCollection>COLLECT</DataCollection>", CollectorAnswer.Forward, "collected by p", null)]
        [InlineData("<DataCollection>COLLECT</DataCollection>", CollectorAnswer.Cancel, null, null)]
        [InlineData("<DataCollection><Terminate Reason='Not on this machine.'/>COLLECT</DataCollection>", CollectorAnswer.Forward, null, "Not on this machine.")]
        [InlineData("<DataCollection><Terminate Reason='Not on this machine.'><Condition>1 == 2</Condition></Terminate>COLLECT</DataCollection>",
            CollectorAnswer.Forward, "collected by p", null)]
        public void CollectionFeedsAlterationUnlessItEndsEarly(string dataCollection, CollectorAnswer answer, string written, string reason)
        {
            ScriptedPage.Answers.Enqueue(answer);
            Suite suite = machine.LoadSuite(Machine.SuiteXml(packages: Package, dataStore: Store,
                onInstall: dataCollection.Replace("COLLECT", Collect("p")) + "<SystemAlteration><InstallPackage Package='Mark'/></SystemAlteration>"));

            Task task = Perform(suite, Task.TaskOperation.Installation);

            Assert.Equal(written, File.Exists(Out) ? File.ReadAllText(Out).Trim() : null);
            // Only the Cancel row ends cancelled; the Terminate row ends with an error instead.
            Assert.Equal(written == null && reason == null, task.Result.Cancelled);
            // TaskError formats as an empty string when there is no error.
            Assert.Equal(reason ?? "", task.Result.TaskError.ToString("S", null));
            // The suite is registered only when alteration ran.
            Assert.Equal(written != null, Registered("1.0.0"));
        }

        [Fact]
        public void CollectorsGoBackAndForthWithTheirParameters()
        {
            // Five answers for two pages. Back on the first page shows it again, and Back on the
            // second returns to the first, so the pages run 1, 1, 2, 1, 2. Word ends as the last
            // collector wrote it. Page, set as a step parameter, is not left in the data store.
            foreach (CollectorAnswer answer in new[] { CollectorAnswer.Back, CollectorAnswer.Forward, CollectorAnswer.Back, CollectorAnswer.Forward, CollectorAnswer.Forward })
            {
                ScriptedPage.Answers.Enqueue(answer);
            }
            Suite suite = machine.LoadSuite(Machine.SuiteXml(dataStore: Store,
                onInstall: $"<DataCollection>{Collect("1")}{Collect("2")}</DataCollection>"));

            Task task = Perform(suite, Task.TaskOperation.Installation);

            Assert.True(task.Result.Succeeded, task.Result.ToString());
            Assert.Equal(new[] { "1", "1", "2", "1", "2" }, ScriptedPage.Pages);
            Assert.Equal("collected by 2", suite.DataStore["Word"]);
            Assert.False(suite.DataStore.ContainsKey("Page"));
        }

        [Fact]
        public void DeleteRemovesFilesAndFoldersFromTheSuiteFolder()
        {
            // The Delete step lists an absolute file, a path relative to the suite folder, and a
            // folder holding a read-only file, which goes with its whole tree. It also lists a
            // missing path, which does not fail the step. kept.txt is not listed and must stay.
            string listed = machine.Write("listed.txt", "a");
            string relative = machine.Write(Path.Combine("rel", "b.txt"), "b");
            string readOnly = machine.Write(Path.Combine("tree", "inner", "c.txt"), "c");
            File.SetAttributes(readOnly, FileAttributes.ReadOnly);
            string kept = machine.Write("kept.txt", "d");
            Suite suite = machine.LoadSuite(Machine.SuiteXml(onInstall: "<SystemAlteration><Delete>"
                + $"<File>{listed}</File><File>rel/b.txt</File><File>{Path.Combine(machine.Folder, "tree")}</File><File>{machine.Folder}/missing</File>"
                + "</Delete></SystemAlteration>"));

            Task task = Perform(suite, Task.TaskOperation.Installation);

            Assert.True(task.Result.Succeeded, task.Result.ToString());
            Assert.False(File.Exists(listed));
            Assert.False(File.Exists(relative));
            Assert.False(Directory.Exists(Path.Combine(machine.Folder, "tree")));
            Assert.True(File.Exists(kept));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void RebootIfRequiredEndsTheWorkflowOnlyAfterAStepNeedingOne(bool needed)
        {
            // Builds the task by hand. A first step ends with a result that needs a reboot or not,
            // RebootIfRequiredStep follows, and a last step records whether it ran. When a reboot
            // is needed, the workflow ends at RebootIfRequiredStep, and the result still succeeds
            // but carries the reboot flag. Otherwise the last step runs.
            Suite suite = machine.LoadSuite(Machine.SuiteXml());
            SystemAlterationWorkflow alteration = new SystemAlterationWorkflow(Task.TaskOperation.Installation);
            alteration.AddStep(new Ending(new TaskResult(TaskResultTypes.Success, needed)));
            alteration.AddStep(new RebootIfRequiredStep());
            Ending after = new Ending(TaskResult.Success);
            alteration.AddStep(after);
            // An empty DataCollectionWorkflow leads straight to the alteration workflow.
            Task task = new Task(Task.TaskOperation.Installation, new DataCollectionWorkflow(), alteration);

            task.Perform(suite);

            Assert.True(task.Result.Succeeded, task.Result.ToString());
            Assert.Equal(needed, task.Result.RebootIsRequired);
            Assert.Equal(!needed, after.Ran);
        }

        [Fact]
        public void InstallOverAnOlderVersionRegistersTheSuiteAndRemovalTakesItAway()
        {
            // The 0.9.0 tracking entry is replaced by 1.0.0 on install. The uninstall key gets the
            // registration's values: an UninstallString that runs -task remove on the loaded suite
            // file, NoModify 1, NoRepair 0 from AllowRepair, and Language 1033. Removal then
            // deletes both the key and the registration.
            Track("0.9.0");
            // The test expects the suite file that LoadSuite wrote to be at this path.
            string suitePath = Path.Combine(machine.Folder, "Suite.xml");
            Suite suite = machine.LoadSuite(Machine.SuiteXml(registration: Registration));

            Assert.True(Perform(suite, Task.TaskOperation.Installation).Result.Succeeded);

            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(UninstallKey))
            {
                Assert.NotNull(key);
                Assert.Equal("Test Suite", key.GetValue("DisplayName"));
                Assert.Equal("1.0.0", key.GetValue("DisplayVersion"));
                Assert.Equal("Garletor", key.GetValue("Publisher"));
                Assert.Equal("Tested", key.GetValue("Comments"));
                Assert.Equal("http://example.com/help", key.GetValue("HelpLink"));
                Assert.Contains($"-task remove -suite \"{suitePath}\"", (string)key.GetValue("UninstallString"));
                Assert.Equal(1, key.GetValue("NoModify"));
                Assert.Equal(0, key.GetValue("NoRepair"));
                Assert.Equal(1033, key.GetValue("Language"));
            }
            Assert.True(Registered("1.0.0"));
            Assert.False(Registered("0.9.0"));

            Assert.True(Perform(suite, Task.TaskOperation.Removal).Result.Succeeded);

            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(UninstallKey))
            {
                Assert.Null(key);
            }
            Assert.False(Registered("1.0.0"));
        }

        [Fact]
        public void OtherRegisteredVersionRefusesTheTask()
        {
            // With TestSuite tracked at 0.9.0, a removal by the 1.0.0 suite is refused before any
            // step runs. Mark writes nothing, the tracking file keeps its exact text and no
            // uninstall key appears. The same alteration serves all three operations, so any run
            // of it would write out.txt.
            string tracking = Track("0.9.0");
            string alteration = "<SystemAlteration><InstallPackage Package='Mark'/></SystemAlteration>";
            Suite suite = machine.LoadSuite(Machine.SuiteXml(packages: Package, dataStore: Store, registration: Registration,
                onInstall: alteration, onRemove: alteration, onRepair: alteration));

            Task task = Perform(suite, Task.TaskOperation.Removal);

            Assert.StartsWith("Setup has detected a different version of this product already installed.", task.Result.TaskError.ToString("S", null));
            Assert.False(File.Exists(Out));
            Assert.Equal(tracking, File.ReadAllText(Machine.TrackingFile));
            Assert.Null(Registry.LocalMachine.OpenSubKey(UninstallKey));
        }

        /// <summary>A step that records that it ran and ends with the given result.</summary>
        private class Ending : StepBase
        {
            private readonly TaskResult result;

            internal Ending(TaskResult result)
            {
                this.result = result;
            }

            internal bool Ran { get; private set; }

            internal override void Launch(WorkflowBase workflow, WorkflowDirection previousDirection)
            {
                // Ran is set before the ending event is raised. The event passes on the direction
                // the step was entered with, plus the fixed result.
                Ran = true;
                OnStepEnding(new StepEndingEventArgs(previousDirection, result));
            }
        }
    }
}
