/*
 * Tests report boxes, a suite's own frame and counter classes, refused UI settings and logging at
 * each log level. Report drives a real message box. A WinForms timer on the test thread reads the
 * box's icon by reflection and sets shown. An answerer thread then presses Return in every visible
 * window titled Chainer until finished is set. The finally blocks restore the shared
 * Program.Interface settings.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Garletor.Tools.Chainer.Customisation;
using Xunit;

namespace Garletor.Tools.Chainer.Tests
{
    /// <summary>
    /// The user interface levels, a suite's own user interface classes, and the logs that each
    /// log level gives.
    /// </summary>
    public class InterfaceTests
    {
        private const string Ui = "Garletor.Tools.Chainer.Tests.";
        private const string Package = "<ExecutablePackage Name='Notes'><File>/bin/sh</File><Installation><Command>/bin/sh -c \"echo written\"</Command></Installation></ExecutablePackage>";
        private const string Install = "<SystemAlteration><InstallPackage Package='Notes' Description='Writing the notes'/></SystemAlteration>";

        /// <summary>
        /// Volatile because the answerer thread reads these flags while the test thread sets them.
        /// xUnit creates a new instance for each test, so both start false.
        /// </summary>
        private volatile bool shown, finished;
        private Icon seen;

        /// <summary>
        /// At level NonFatal, an Outcome report shows no box and returns DialogResult.None, while
        /// NonFatal and FatalError reports show warning and error boxes. At level All, a Progress
        /// report shows an information box.
        /// </summary>
        [Theory]
        [InlineData(UserInterfaceLevel.NonFatal, UserInterfaceLevel.Outcome, MessageBoxIcon.None)]
        [InlineData(UserInterfaceLevel.NonFatal, UserInterfaceLevel.NonFatal, MessageBoxIcon.Warning)]
        [InlineData(UserInterfaceLevel.NonFatal, UserInterfaceLevel.FatalError, MessageBoxIcon.Error)]
        [InlineData(UserInterfaceLevel.All, UserInterfaceLevel.Progress, MessageBoxIcon.Information)]
        public void ReportShowsABoxAtOrBelowTheLevel(UserInterfaceLevel level, UserInterfaceLevel report, MessageBoxIcon icon)
        {
            using (new Machine())
            {
                DialogResult result = Report(level, report);
                Assert.Equal(icon == MessageBoxIcon.None ? DialogResult.None : DialogResult.OK, result);
                // Assert.Same checks for the very SystemIcons instance read from the box, or for
                // null when no box appeared.
                Assert.Same(icon == MessageBoxIcon.None ? null : icon == MessageBoxIcon.Error ? SystemIcons.Error :
                    icon == MessageBoxIcon.Warning ? SystemIcons.Warning : SystemIcons.Information, seen);
            }
        }

        [Fact]
        public void ReportAtLevelNoneIsRefused()
        {
            using (new Machine())
            {
                Assert.Throws<ArgumentException>(() => Report(UserInterfaceLevel.All, UserInterfaceLevel.None));
                // shown still being false proves the refusal comes before any box opens.
                Assert.False(shown);
            }
        }

        [Fact]
        public void SuiteUsesItsOwnFrameAndCounter()
        {
            using (var machine = new Machine())
            {
                // Last and CancelAt are static members of TestFrame, so they are cleared first to
                // avoid picking up values left by another test.
                TestFrame.Last = null;
                TestFrame.CancelAt = null;
                try
                {
                    Suite suite = machine.LoadSuite(Machine.SuiteXml(packages: Package, onInstall: Install,
                        ui: $"<Assembly Name='Chainer.Tests'/><Frame Class='{Ui}TestFrame'/><ProgressCounter BoundedClass='{Ui}TestCounter' EndlessClass='{Ui}TestCounter'/>"));
                    Task task = suite.GetTask(Task.TaskOperation.Installation);
                    task.Perform(suite);

                    Assert.True(task.Result.Succeeded, "" + task.Result);
                    Assert.Contains("Writing the notes", TestFrame.Last.Told);
                    Assert.IsType<TestCounter>(TestFrame.Last.Counter);
                }
                finally
                {
                    // Program.Interface is shared by all tests, so its settings are reset here
                    // along with the package's command logs.
                    Program.Interface.Settings = new InterfaceSettings();
                    Array.ForEach(Directory.GetFiles(Program.Logger.Directory.ToString(), "Install-Notes-*.log"), File.Delete);
                }
            }
        }

        [Theory]
        [InlineData("<Frame Class='" + Ui + "TestFrame'/>")]
        [InlineData("<ProgressCounter BoundedClass='" + Ui + "TestCounter'/>")]
        [InlineData("<ProgressCounter EndlessClass='" + Ui + "TestCounter'/>")]
        public void CustomClassWithoutAssemblyIsRefused(string ui)
        {
            using (var machine = new Machine())
            {
                var e = Assert.Throws<SuiteLoadException>(() => machine.LoadSuite(Machine.SuiteXml(ui: ui)));
                // Each of the three custom-class forms, given without an Assembly element, must
                // fail the load with this message.
                Assert.StartsWith("The Assembly element must be specified to use user-defined UI classes.", e.Message);
            }
        }

        [Theory]
        [InlineData("warn", true)]
        [InlineData("off", false)]
        public void LogsFollowTheLogLevel(string level, bool written)
        {
            using (var machine = new Machine())
            {
                string suite = machine.Write("My Suite.xml", Machine.SuiteXml(packages: Package, onInstall: Install));
                string logs = Path.Combine(machine.Folder, "logs");
                Machine.RunChainer(0, $"-task install -suite \"{suite}\" -uilevel none -logdir \"{logs}\" -loglevel {level}");

                string[] files = Directory.GetFiles(logs).Select(Path.GetFileName).ToArray();
                // At warn, three files are expected, among them a suite log named after the suite
                // file and one Install-Notes log; at off there are none. The completion message
                // must not appear in the warn-level suite log.
                Assert.Equal(written, files.Contains("My Suite.log"));
                Assert.Equal(written, files.Any(name => name.StartsWith("Install-Notes-")));
                Assert.Equal(written ? 3 : 0, files.Length);
                if (written)
                {
                    Assert.DoesNotContain("Setup has completed successfully.", File.ReadAllText(Path.Combine(logs, "My Suite.log")));
                }
            }
        }

        /// <summary>
        /// Reports at the level, answering a box titled Chainer with Return from another thread,
        /// once a timer on this thread has seen its icon (or closing it after ten seconds).
        /// </summary>
        private DialogResult Report(UserInterfaceLevel level, UserInterfaceLevel report)
        {
            // The title must be Chainer because the answerer finds the window by that exact name.
            Program.Interface.Settings = new InterfaceSettings { Title = "Chainer" };
            Program.Interface.Level = level;
            DateTime start = DateTime.Now;
            var answerer = new Thread(() =>
            {
                // Return is sent only after the timer has seen the box, and the loop checks again
                // every 100 milliseconds until finished is set.
                while (!finished)
                {
                    if (shown)
                    {
                        Machine.Execute("sh", "-c \"for w in $(xdotool search --onlyvisible --name '^Chainer$'); do xdotool key --window $w Return; done\"", out _);
                    }
                    Thread.Sleep(100);
                }
            });
            using (var timer = new System.Windows.Forms.Timer { Interval = 50 })
            {
                // The timer ticks on this thread while ReportAtLevel waits in the box's message
                // loop, which is how the open box can be found from here.
                timer.Tick += (sender, e) =>
                {
                    Form box = Application.OpenForms.Cast<Form>().FirstOrDefault(form => form.GetType().Name == "MessageBoxForm");
                    if (box != null && !shown)
                    {
                        seen = (Icon)box.GetType().GetField("icon_image", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
                        shown = true;
                    }
                    // After ten seconds the box is closed here, so an unanswered box cannot hang
                    // the test.
                    if (box != null && DateTime.Now > start.AddSeconds(10))
                    {
                        box.Close();
                    }
                };
                try
                {
                    timer.Start();
                    answerer.Start();
                    return Program.Interface.ReportAtLevel(report, "A report.");
                }
                finally
                {
                    // Setting finished stops the answerer loop and Join waits for it to end, so no
                    // Return is sent after the report. The level and settings are then reset for
                    // the next test.
                    finished = true;
                    answerer.Join();
                    Program.Interface.Level = UserInterfaceLevel.None;
                    Program.Interface.Settings = new InterfaceSettings();
                }
            }
        }
    }
}
