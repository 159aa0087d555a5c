/*
 * Tests the shared classes in two ways: by loading suites and performing their tasks through
 * Machine, and by calling PathString, WordSplitter and Expression directly. Tests that touch
 * shared state clean up in finally blocks or by deleting matching logs before and after each run.
 */
using System;
using System.IO;
using System.Linq;
using System.Security;
using Garletor.Tools.Common;
using Microsoft.Win32;
using Xunit;

namespace Garletor.Tools.Chainer.Tests
{
    /// <summary>
    /// The general-purpose classes: commands, token strings, paths, word splitting, expressions
    /// and errors, through the suites and tasks that use them where they can be.
    /// </summary>
    public class CommonTests
    {
        /// <summary>
        /// The ampersands are XML-escaped because this text goes inside suite XML. With these
        /// checks a package succeeds only on exit code 3 with done in its output, and counts as
        /// cancelled on exit code 5. The rows without these checks show exit 0 succeeding and codes
        /// 3 and 4 aborting.
        /// </summary>
        private const string SuiteChecks = "<SuccessCheck>Result.ExitCode == 3 &amp;&amp; Result.Output.Contains(\"done\")</SuccessCheck>" +
            "<CancelledCheck>Result.ExitCode == 5</CancelledCheck>";

        /// <summary>
        /// Unchecked exits 0 but aborts because the suite's success check wants code 3. Failing
        /// exits 3 but aborts because it has no suite checks, and its standard error text becomes
        /// the shown message.
        /// </summary>
        [Theory]
        [InlineData("Done", "/bin/sh -c \"echo done; exit 3\"", true, TaskResultTypes.Success, "", "", "Command succeeded.")]
        [InlineData("Cancelled", "/bin/sh -c \"echo done; exit 5\"", true, TaskResultTypes.Cancelled, "", "", "Command was cancelled.")]
        [InlineData("Failing", "/bin/sh -c \"echo done; echo oops >&2; exit 3\"", false, TaskResultTypes.Aborted, "oops", "Error 3: oops", "Command failed.")]
        [InlineData("Silent", "/bin/sh -c \"exit 4\"", false, TaskResultTypes.Aborted, "Error code 4.", "Error 4:", "Command failed.")]
        [InlineData("Unchecked", "/bin/sh -c \"echo done\"", true, TaskResultTypes.Aborted, "", "", "Command failed.")]
        [InlineData("Missing", "/no/such/program -x", false, TaskResultTypes.Aborted, "'/no/such/program' is not an existing, valid program path.", "", "Command failed.")]
        [InlineData("Spaced", "\"[Dir]/a b/run.sh\" -x  \"y z\"", false, TaskResultTypes.Success, "", "", "Command succeeded.")]
        public void ExecutablePackageRunsItsCommand(string name, string command, bool suiteChecks, TaskResultTypes outcome,
            string shown, string detail, string logLine)
        {
            using (var machine = new Machine())
            {
                // The script exits 0 only when its first argument is -x and its second is "y z".
                // So the Spaced row succeeds only if the quoted path with a space and the quoted
                // argument each arrive whole, and the double space adds no empty argument.
                machine.Write("a b/run.sh", "#!/bin/sh\n[ \"$1\" = -x ] && [ \"$2\" = \"y z\" ]\n");
                Assert.Equal(0, Machine.Execute("chmod", $"+x \"{machine.Folder}/a b/run.sh\"", out _));
                string logs = Program.Logger.Directory.ToString(), pattern = $"Install-{name}-*.log";
                // Old logs with the same name pattern are removed so that the run below leaves
                // exactly one.
                Array.ForEach(Directory.GetFiles(logs, pattern), File.Delete);
                // The [Dir] token in the command is filled from the Folder entry, a verbatim
                // string of the test folder. The command is XML-escaped because the rows contain
                // quotes and redirections.
                Suite suite = machine.LoadSuite(Machine.SuiteXml(
                    dataStore: $"<Set Name='Folder'>@\"{machine.Folder}\"</Set>",
                    packages: $"<ExecutablePackage Name='{name}'><File>/bin/sh</File><Installation><Command>{SecurityElement.Escape(command)}" +
                        $"<DataRef Name='Dir' Item='Folder'/></Command>{(suiteChecks ? SuiteChecks : "")}</Installation></ExecutablePackage>",
                    onInstall: $"<SystemAlteration><InstallPackage Package='{name}'/></SystemAlteration>"));
                Task task = suite.GetTask(Task.TaskOperation.Installation);
                task.Perform(suite);
                string[] commandLogs = Directory.GetFiles(logs, pattern);
                // logText stays null unless exactly one log exists; in that case Assert.Single
                // below fails before logText is indexed.
                string[] logText = commandLogs.Length == 1 ? File.ReadAllLines(commandLogs[0]) : null;
                // Logs are deleted before the assertions so that a failing row leaves none behind.
                Array.ForEach(commandLogs, File.Delete);

                Assert.Equal(outcome, task.Result.Outcome);
                if (shown != "")
                {
                    // The "S" format gives only the headline and the shown message. The full text
                    // must also carry the detail, such as "Error 3: oops".
                    Assert.Equal($"Package '{name}' could not be installed.{Environment.NewLine}{shown}", task.Result.TaskError.ToString("S", null));
                    Assert.Contains(detail, task.Result.TaskError.ToString());
                }
                Assert.Matches($@"/Install-{name}-\d{{4}}-\d\d-\d\dT\d{{6}}\.log$", Assert.Single(commandLogs));
                Assert.Equal(logLine, logText[0]);
                // Contains on the array compares whole lines, so a line reading done must appear
                // exactly when the command echoes it.
                Assert.Equal(command.Contains("echo done"), logText.Contains("done"));
            }
        }

        [Fact]
        public void SuiteDataStoreExpandsTokensAndExpressions()
        {
            using (var machine = new Machine())
            {
                try
                {
                    Registry.SetValue(@"HKEY_CURRENT_USER\Software\ChainerTests", "Folder", "reg");
                    Environment.SetEnvironmentVariable("CHAINER_TEST_VAR", "env");
                    Suite suite = machine.LoadSuite(Machine.SuiteXml(dataStore: "<Set Name='Base'>\"data\"</Set>" +
                        "<Set Name='All'>\"[D] [E] [R] [X] [Other]\"<DataRef Name='D' Item='Base'/><EnvironmentVariable Name='E' Variable='CHAINER_TEST_VAR'/>" +
                        @"<RegistryValue Name='R' Path='HKEY_CURRENT_USER\Software\ChainerTests\Folder'/><Expression Name='X'>6 * 7</Expression></Set>" +
                        "<Set Name='Services'>ChainerServices.DataStore[\"Base\"] + \"!\"<Reference NameSpace='Garletor.Tools.Chainer.Customisation'/></Set>" +
                        "<Set Name='Xml'>new XmlDocument().Name<Reference NameSpace='System.Xml' Assembly='System.Xml.dll'/></Set>" +
                        "<Set Name='Secret'>\"open\"</Set><Set Name='SECRET' Hidden='true'>\"hush\"</Set>"));

                    // [Other] has no definition in the Set, so it stays as written, while [X]
                    // becomes the value of 6 * 7.
                    Assert.Equal("data env reg 42 [Other]", suite.DataStore["All"]);
                    Assert.Equal("data!", suite.DataStore["Services"]);
                    Assert.Equal("#document", suite.DataStore["Xml"]);
                    // SECRET differs from Secret only by case and is hidden, so its value must not
                    // appear in the store's text.
                    Assert.DoesNotContain("hush", suite.DataStore.ToString());
                }
                finally
                {
                    Environment.SetEnvironmentVariable("CHAINER_TEST_VAR", null);
                    Registry.CurrentUser.DeleteSubKeyTree(@"Software\ChainerTests", false);
                }
            }
        }

        [Fact]
        public void BadSetExpressionFailsTheLoad()
        {
            using (var machine = new Machine())
            {
                var e = Assert.Throws<SuiteLoadException>(() => machine.LoadSuite(Machine.SuiteXml(dataStore: "<Set Name='Bad'>NoSuchThing + 1</Set>")));
                Assert.Contains("The expression 'NoSuchThing + 1' could not be compiled: ", e.InnerException.Message);
                Assert.Contains("NoSuchThing' does not exist", e.InnerException.Message);
            }
        }

        [Theory]
        [InlineData("\"yes\"", "'yes'")]
        [InlineData("null", "''")]
        public void ResultOfWrongTypeThrows(string text, string result)
        {
            // A null result appears as empty quotes in the message, as the second row shows.
            var e = Assert.Throws<InvalidOperationException>(() => new Expression<bool>(new TokenString(text)).Evaluate());
            Assert.Equal($"The expression '{text}' gave {result}, which is not of type System.Boolean.", e.Message);
        }

        /// <summary>
        /// Backslashes become forward slashes, and .. past the root stops there, so three levels up
        /// from /suite gives /a.msi. A UNC share counts as a root directory, so .. from it stays at
        /// the share.
        /// </summary>
        [Theory]
        [InlineData(@"pkg\a.msi", "/suite", "/suite/pkg/a.msi", false)]
        [InlineData(@"pkg\..\..\other\.\a.msi", "/suite/sub", "/suite/other/a.msi", false)]
        [InlineData(@"..\..\..\a.msi", "/suite", "/a.msi", false)]
        [InlineData("/abs/a.msi", "/suite", "/abs/a.msi", false)]
        [InlineData(@"\\server\share\dir", "/suite", "//server/share/dir", false)]
        [InlineData(@"..\a.msi", @"\\server\share", "//server/share/a.msi", false)]
        [InlineData(@"\\server\share", "/suite", "//server/share", true)]
        public void PathResolvesAgainstFolder(string path, string folder, string expected, bool root)
        {
            PathString resolved = new PathString(path).Resolve(new PathString(folder));
            Assert.Equal(expected, resolved.ToString());
            Assert.Equal(root, resolved.IsRootDirectory);
        }

        [Theory]
        [InlineData("\"/a b/run.sh\"", true)]
        [InlineData("/a|b", false)]
        [InlineData("/a\nb", false)]
        [InlineData("\"\"", false)]
        public void PathValidity(string path, bool valid)
        {
            Assert.Equal(valid, PathString.IsValid(path));
        }

        /// <summary>
        /// Runs of white space split words only outside quotes. Quotes stay in the words, a quoted
        /// part inside a word joins that word, and an unclosed quote keeps the rest as one word.
        /// </summary>
        [Theory]
        [InlineData("a  b\tc", "a|b|c")]
        [InlineData("\"/x y/p\" -q \"a  b\"", "\"/x y/p\"|-q|\"a  b\"")]
        [InlineData("pre\"x y\"post z", "pre\"x y\"post|z")]
        [InlineData("\"open x", "\"open x")]
        public void WordsSplitAtWhiteSpaceOutsideQuotes(string text, string words)
        {
            Assert.Equal(words.Split('|'), new WordSplitter().Split(text));
        }
    }
}
