/*
 * Drives single MSIPackage entries through suites built on each call, then checks the product
 * records under the machine's msi folder and the tracking file. Each test makes a Machine and
 * builds or reuses a package file per version with Msi. Package wraps that file as package P, and
 * Run performs one task on it. Products and Registrations read back the resulting state. Run loads
 * a fresh suite on every call, so installs by different suite IDs share only what the Machine and
 * the tracking file keep. Stamp marks a record file so that a later rewrite shows in its write
 * time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using Garletor.Tools.Common;
using Garletor.Tools.Msi;
using Xunit;

namespace Garletor.Tools.Chainer.Tests
{
    /// <summary>
    /// Windows Installer packages as a suite declares and runs them: install, upgrade, feature
    /// selection, removal with tracking, repair, cancel, RemoveAnyVersion and the MSI log, checked
    /// in the stand-in's product records and the tracking file.
    /// </summary>
    public class MsiPackageTests
    {
        /// <summary>
        /// The package's upgrade code. Registrations selects tracking entries by it, and one
        /// RemoveAnyVersion row passes it as ID when no package file exists.
        /// </summary>
        private const string UpgradeCode = "7d3c55a0-1e2b-4c4d-8e6f-0a1b2c3d4e50";
        /// <summary>
        /// Package attributes that make the suite record the product in the tracking file; tests
        /// that pass an empty string instead install without tracking.
        /// </summary>
        private const string Tracked = "Track='true'";
        /// <summary>
        /// Fixed write time put on a product record. A later write time means the record was
        /// rewritten, which the tests read as a reinstall.
        /// </summary>
        private static readonly DateTime Stamp = new DateTime(2000, 1, 1);

        /// <summary>
        /// Each row gives the installed version, the selection for the second install and the
        /// version expected after it; null means the install aborts. For example, 0.9.0 is upgraded
        /// to 1.0.0 and its record rewritten. 2.0.0 with no selection stays untouched and the task
        /// does not abort. Only 2.0.0 with ADDLOCAL=Extras aborts.
        /// </summary>
        [Theory]
        [InlineData("1.0.0", "", "1.0.0")]
        [InlineData("0.9.0", "", "1.0.0")]
        [InlineData("2.0.0", "", "2.0.0")]
        [InlineData("2.0.0", "ADDLOCAL=Extras", null)]
        public void InstallGoesByTheInstalledVersion(string present, string selection, string expected)
        {
            using (var machine = new Machine())
            {
                // Every row gives a version, so a product is always present beforehand, installed
                // tracked with just the Core feature.
                if (present != null)
                {
                    Assert.True(Run(machine, Task.TaskOperation.Installation, Package(Msi(machine, present), Tracked, "ADDLOCAL=Core")).Succeeded);
                    // Single also checks that the first install left exactly one product record.
                    File.SetLastWriteTime(Assert.Single(Products(machine))["Path"], Stamp);
                }
                TaskResult result = Run(machine, Task.TaskOperation.Installation, Package(Msi(machine, "1.0.0"), Tracked, selection));
                Dictionary<string, string> record = Assert.Single(Products(machine));
                // When the install aborts, the installed version is expected to survive.
                Assert.Equal(expected ?? present, record["Version"]);
                Assert.Equal(expected == null, result.Aborted);
                // The record is rewritten only when the version changes, as from 0.9.0 to 1.0.0.
                // The same version, or a newer installed one, leaves the stamp in place.
                Assert.Equal(expected != null && expected != present, File.GetLastWriteTime(record["Path"]) != Stamp);
                // Even when the install aborts or does nothing, the tracking file registers only
                // this suite for the product.
                Assert.Equal(new[] { "TestSuite" }, Registrations());
            }
        }

        /// <summary>
        /// Each row gives the first selection, the features it installs, the second selection and
        /// the features after it. An empty selection installs both Core and Extras. A second
        /// ADDLOCAL adds to the installed set rather than replacing it. Repeating the same
        /// selection keeps the stamp, so it is not a reinstall.
        /// </summary>
        [Theory]
        [InlineData("ADDLOCAL=Core", "Core", "ADDLOCAL=Core", "Core")]
        [InlineData("ADDLOCAL=Core", "Core", "ADDLOCAL=Extras", "Core,Extras")]
        [InlineData("REMOVE=Extras", "Core", "REMOVE=Extras", "Core")]
        [InlineData("", "Core,Extras", "REMOVE=Extras", "Core")]
        public void FeatureSelectionDecidesAReinstall(string first, string installed, string second, string after)
        {
            using (var machine = new Machine())
            {
                string msi = Msi(machine, "1.0.0");
                Assert.True(Run(machine, Task.TaskOperation.Installation, Package(msi, Tracked, first)).Succeeded);
                Dictionary<string, string> record = Assert.Single(Products(machine));
                Assert.Equal(installed, record["Features"]);
                // The stamp is set only after the first install, so only the second install can
                // move the write time.
                File.SetLastWriteTime(record["Path"], Stamp);
                Assert.True(Run(machine, Task.TaskOperation.Installation, Package(msi, Tracked, second)).Succeeded);
                record = Assert.Single(Products(machine));
                Assert.Equal(after, record["Features"]);
                // The selection strings differ in exactly the rows that change the features, so a
                // rewrite is expected in those rows.
                Assert.Equal(first != second, File.GetLastWriteTime(record["Path"]) != Stamp);
            }
        }

        /// <summary>
        /// OtherSuite installs first. Removal by TestSuite must therefore keep the product, which
        /// OtherSuite still holds, and drop only TestSuite's own registration.
        /// </summary>
        [Fact]
        public void RemovalLeavesAPackageAnotherSuiteHolds()
        {
            using (var machine = new Machine())
            {
                string package = Package(Msi(machine, "1.0.0"), Tracked);
                Assert.True(Run(machine, Task.TaskOperation.Installation, package, "OtherSuite").Succeeded);
                Assert.True(Run(machine, Task.TaskOperation.Installation, package).Succeeded);
                Assert.True(Run(machine, Task.TaskOperation.Removal, package).Succeeded);
                Assert.Single(Products(machine));
                Assert.Equal(new[] { "OtherSuite" }, Registrations());
            }
        }

        /// <summary>
        /// OtherSuite installs the product untracked, so no suite holds it in the tracking file. A
        /// tracked install then registers ^PHANTOM^ beside TestSuite to hold the product that was
        /// already there. Removal by TestSuite drops both registrations but keeps the product. A
        /// 0.9.0 product is upgraded to 1.0.0 along the way.
        /// </summary>
        [Theory]
        [InlineData("1.0.0")]
        [InlineData("0.9.0")]
        public void AProductRegisteredNowhereIsPhantomRegisteredAndKept(string present)
        {
            using (var machine = new Machine())
            {
                Assert.True(Run(machine, Task.TaskOperation.Installation, Package(Msi(machine, present), ""), "OtherSuite").Succeeded);
                string package = Package(Msi(machine, "1.0.0"), Tracked);
                Assert.True(Run(machine, Task.TaskOperation.Installation, package).Succeeded);
                // Ordinal order puts TestSuite before ^PHANTOM^, because 'T' sorts before '^'.
                Assert.Equal(new[] { "TestSuite", "^PHANTOM^" }, Registrations());
                Assert.True(Run(machine, Task.TaskOperation.Removal, package).Succeeded);
                Assert.Equal("1.0.0", Assert.Single(Products(machine))["Version"]);
                Assert.Empty(Registrations());
            }
        }

        /// <summary>
        /// The Repair element lists the reinstall options the suite passes. An install alone sets
        /// no LastReinstallMode, and a repair sets the exact value this pair of options gives.
        /// </summary>
        [Fact]
        public void RepairReinstallsWithTheSuitesOptions()
        {
            using (var machine = new Machine())
            {
                string package = Package(Msi(machine, "1.0.0"), Tracked, "", "<Repair><Option Value='FILEMISSING'/><Option Value='PACKAGE'/></Repair>");
                Assert.True(Run(machine, Task.TaskOperation.Installation, package).Succeeded);
                Assert.False(Assert.Single(Products(machine)).ContainsKey("LastReinstallMode"));
                Assert.True(Run(machine, Task.TaskOperation.Repair, package).Succeeded);
                Assert.Equal("1026", Assert.Single(Products(machine))["LastReinstallMode"]);
            }
        }

        [Fact]
        public void ACancelFromTheFrameStopsTheInstall()
        {
            using (var machine = new Machine())
            {
                // TestFrame.CancelAt is static, so the finally block resets it however the run
                // ends, which keeps later tests from cancelling.
                TestFrame.CancelAt = "Copying new files";
                TaskResult result;
                try
                {
                    // The ui string loads TestFrame from this test assembly as the suite's frame,
                    // so the cancel arrives through the frame during the install.
                    result = Run(machine, Task.TaskOperation.Installation, Package(Msi(machine, "1.0.0"), Tracked), ui:
                        "<Assembly Name='Chainer.Tests'/><Frame Class='Garletor.Tools.Chainer.Tests.TestFrame'/>");
                }
                finally
                {
                    TestFrame.CancelAt = null;
                }
                Assert.True(result.Cancelled);
                // Both the task and package P's own result report the cancel, and neither a
                // product nor a registration is left.
                Assert.True(((MSIPackage)Customisation.ChainerServices.Packages["P"]).Result.Cancelled);
                Assert.Empty(Products(machine));
                Assert.Empty(Registrations());
            }
        }

        /// <summary>
        /// An untracked 1.0.0 product is installed, then removed through a different package entry.
        /// With RemoveAnyVersion, a 2.0.0 file removes the older family member. With an ID equal to
        /// the upgrade code, even a file that does not exist does so. Without the attribute, the
        /// 1.0.0 product stays. All three removals count as success.
        /// </summary>
        [Theory]
        [InlineData("RemoveAnyVersion='true'", "2.0.0", 0)]
        [InlineData("RemoveAnyVersion='true' ID='" + UpgradeCode + "'", null, 0)]
        [InlineData("", "2.0.0", 1)]
        public void RemoveAnyVersionRemovesAnOlderFamilyMember(string attributes, string version, int left)
        {
            using (var machine = new Machine())
            {
                Assert.True(Run(machine, Task.TaskOperation.Installation, Package(Msi(machine, "1.0.0"), "")).Succeeded);
                // absent.msi is never built, so the second row relies on the ID alone.
                string file = version != null ? Msi(machine, version) : Path.Combine(machine.Folder, "absent.msi");
                Assert.True(Run(machine, Task.TaskOperation.Removal, Package(file, attributes)).Succeeded);
                Assert.Equal(left, Products(machine).Count);
            }
        }

        [Fact]
        public void AnInstallWritesItsMsiLog()
        {
            using (var machine = new Machine())
            {
                // The log folder and the MSI options belong to the shared Program.Logger. Existing
                // logs are therefore listed first, and the options are restored in finally.
                string folder = Program.Logger.Directory.ToString();
                string[] before = Directory.GetFiles(folder, "Install-P-*.log");
                API.LogMode saved = Program.Logger.MSIOptions;
                Program.Logger.MSIOptions = API.LogMode.verbose | API.LogMode.actionStart;
                try
                {
                    Assert.True(Run(machine, Task.TaskOperation.Installation, Package(Msi(machine, "1.0.0"), Tracked)).Succeeded);
                }
                finally
                {
                    Program.Logger.MSIOptions = saved;
                }
                // Only the log this install added is picked. It is deleted after reading so the
                // shared folder does not fill with files.
                string log = Assert.Single(Directory.GetFiles(folder, "Install-P-*.log").Except(before));
                string text = File.ReadAllText(log);
                File.Delete(log);
                // The chosen options give verbose lines and action starts. ActionData must not
                // appear, because that mode is not set.
                Assert.Contains("MsiInstallProduct", text);
                Assert.Contains("ActionStart: ", text);
                Assert.DoesNotContain("ActionData", text);
            }
        }

        /// <summary>
        /// Reuses Product-&lt;version&gt;.msi in the machine folder when that file exists, and
        /// otherwise builds one from Product.wxs. A test that asks twice for the same version
        /// therefore builds only once.
        /// </summary>
        private static string Msi(Machine machine, string version)
        {
            string msi = Path.Combine(machine.Folder, "Product-" + version + ".msi");
            return File.Exists(msi) ? msi : machine.BuildPackage("Product.wxs", version);
        }

        /// <summary>
        /// Wraps file as package P. selection is a set of space-separated NAME=VALUE words, and
        /// each becomes an Installation Property; for example, ADDLOCAL=Core gives &lt;Property
        /// Name='ADDLOCAL'&gt;Core&lt;/Property&gt;. An empty selection adds no Installation
        /// element, and more is appended as raw text.
        /// </summary>
        private static string Package(string file, string attributes, string selection = "", string more = "")
        {
            // Every word must contain '=', or p[1] is out of range. Only the text between the
            // first and second '=' becomes the value.
            string properties = string.Concat(selection.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(pair => pair.Split('=')).Select(p => $"<Property Name='{p[0]}'>{p[1]}</Property>"));
            return $"<MSIPackage Name='P' {attributes}><File>{file}</File>"
                + (properties == "" ? "" : "<Installation>" + properties + "</Installation>") + more + "</MSIPackage>";
        }

        /// <summary>
        /// Every suite gets install, remove and repair steps for package P, so one suite text
        /// serves all three operations. suiteID lets a second suite share the same machine.
        /// </summary>
        private static TaskResult Run(Machine machine, Task.TaskOperation operation, string package, string suiteID = "TestSuite", string ui = "")
        {
            string Step(string kind) => $"<SystemAlteration><{kind}Package Package='P'/></SystemAlteration>";
            Suite suite = machine.LoadSuite(Machine.SuiteXml(package, Step("Install"), Step("Remove"), Step("Repair"), suiteID: suiteID, ui: ui));
            Task task = suite.GetTask(operation);
            task.Perform(suite);
            return task.Result;
        }

        /// <summary>The stand-in's product records, each with its file as Path.</summary>
        private static List<Dictionary<string, string>> Products(Machine machine)
        {
            string folder = Path.Combine(machine.Folder, "msi");
            // A missing msi folder means no products yet, and gives an empty list.
            return (Directory.Exists(folder) ? Directory.GetFiles(folder, "*.product") : new string[0]).Select(path =>
            {
                // Each line is split at its first '='. Lines without one are skipped, and a
                // repeated key would make ToDictionary throw.
                var record = File.ReadAllLines(path).Where(line => line.Contains("="))
                    .ToDictionary(line => line.Substring(0, line.IndexOf('=')), line => line.Substring(line.IndexOf('=') + 1));
                // Path is added after parsing, so it overrides any Path line in the file.
                record["Path"] = path;
                return record;
            }).ToList();
        }

        /// <summary>The suites that the tracking file registers the test product for.</summary>
        private static string[] Registrations()
        {
            var document = new XmlDocument();
            document.Load(Machine.TrackingFile);
            // Sorting by ordinal makes the array order independent of the file's order, so tests
            // can compare exact arrays.
            return document.SelectNodes($"//Suite[Package/@Id='{UpgradeCode}']/@Id").Cast<XmlNode>()
                .Select(node => node.Value).OrderBy(id => id, StringComparer.Ordinal).ToArray();
        }
    }
}
