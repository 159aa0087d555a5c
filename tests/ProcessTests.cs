/*
 * Runs Chainer.exe end to end through Machine.RunChainer, one process per task, and asserts the
 * expected exit code. Each test then inspects what the process left behind: product records in the
 * machine's msi folder, files written by /bin/sh commands, the tracking file, the suite's
 * uninstall registry key and the log named after the suite file. Suites are built by
 * Machine.SuiteXml and written into the machine folder. Run always points -logdir at the machine's
 * logs folder, which Log reads back.
 */
using System.IO;
using System.Xml;
using Microsoft.Win32;
using Xunit;

namespace Garletor.Tools.Chainer.Tests
{
    /// <summary>
    /// Each job as its users run it: Chainer.exe as a process on a suite file, judged by its exit
    /// code and what it leaves behind.
    /// </summary>
    public class ProcessTests
    {
        /// <summary>
        /// Uninstall key for TestSuite, the suite ID that SuiteXml uses by default; its presence
        /// shows the suite is registered.
        /// </summary>
        private const string UninstallKey = ARPSettings.UNINSTALL_KEY_PATH + @"\TestSuite";
        /// <summary>
        /// Same upgrade code as in the product file. The product record stores it upper-cased and
        /// in braces.
        /// </summary>
        private const string ProductPackageId = "7d3c55a0-1e2b-4c4d-8e6f-0a1b2c3d4e50";
        /// <summary>
        /// This SystemRegistration makes an install write the uninstall key, with Name as its
        /// DisplayName.
        /// </summary>
        private const string Registration = "<SystemRegistration Name='Test Suite' Publisher='Garletor' Contact='Support' HelpTelephone='555-0100' " +
            "HelpLink='http://example.com/help' AboutLink='http://example.com/' Language='1033' />";

        /// <summary>
        /// One suite goes through install, repair and remove in that order, and each step depends
        /// on the state the previous one left. The Notes InstalledCheck looks for the notes file.
        /// Its SuccessCheck needs exit code 0 and 'done' in the output, which the echo in its
        /// command supplies. Removal runs the packages in the reverse of install order.
        /// </summary>
        [Fact]
        public void SuiteIsInstalledRepairedAndRemoved()
        {
            using (var machine = new Machine())
            {
                string msi = machine.BuildPackage("Product.wxs");
                string notes = Path.Combine(machine.Folder, "notes.txt");
                string suite = machine.Write("Suite.xml", Machine.SuiteXml(
                    packages: $@"<MSIPackage Name='Product' Track='true'><File>{Path.GetFileName(msi)}</File></MSIPackage>
  <ExecutablePackage Name='Notes'><File>/bin/sh</File><InstalledCheck>System.IO.File.Exists(@""{notes}"")</InstalledCheck>
    <Installation><Command>/bin/sh -c ""echo installed &gt; '{notes}' &amp;&amp; echo done""</Command>
      <SuccessCheck>Result.ExitCode == 0 &amp;&amp; Result.Output.Contains(""done"")</SuccessCheck></Installation>
    <Removal><Command>/bin/rm ""{notes}""</Command></Removal></ExecutablePackage>",
                    onInstall: "<SystemAlteration><InstallPackage Package='Product' /><InstallPackage Package='Notes' /></SystemAlteration>",
                    onRemove: "<SystemAlteration><RemovePackage Package='Notes' /><RemovePackage Package='Product' /></SystemAlteration>",
                    onRepair: "<SystemAlteration><RepairPackage Package='Product' /><RepairPackage Package='Notes' /></SystemAlteration>",
                    registration: Registration));

                Run(machine, 0, $"-task install -suite \"{suite}\" -loglevel info");
                string product = Assert.Single(Products(machine));
                // The record holds the upgrade code upper-cased and in braces, so the constant is
                // converted before matching.
                Assert.Contains("UpgradeCode={" + ProductPackageId.ToUpper() + "}", File.ReadAllText(product));
                Assert.Equal("installed", File.ReadAllText(notes).Trim());
                Assert.NotNull(Tracking().SelectSingleNode($"//Suite[@Id='TestSuite' and @Version='1.0.0']/Package[@Id='{ProductPackageId}']"));
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(UninstallKey))
                {
                    // key? makes a missing key fail on this value check rather than with a null
                    // reference, so the next line is reached only when the key exists.
                    Assert.Equal("Test Suite", key?.GetValue("DisplayName"));
                    Assert.Equal("1.0.0", key.GetValue("DisplayVersion"));
                }
                Assert.Contains("Setup has completed successfully.", Log(machine));

                Run(machine, 0, $"-task repair -suite \"{suite}\"");
                // Repair must reinstall the product. The test compares the mode value the record
                // gets when the suite gives no repair options.
                Assert.Contains("LastReinstallMode=900", File.ReadAllText(product));

                Run(machine, 0, $"-task remove -suite \"{suite}\"");
                Assert.Empty(Products(machine));
                Assert.False(File.Exists(notes));
                // Removal drops the whole suite entry from the tracking file and deletes the
                // uninstall key.
                Assert.Null(Tracking().SelectSingleNode("//Suite[@Id='TestSuite']"));
                Assert.Null(Registry.LocalMachine.OpenSubKey(UninstallKey));
            }
        }

        /// <summary>
        /// A 2.0.0 suite is installed first. The same suite ID at 1.0.0 must then exit with code 4
        /// and leave the 2.0.0 tracking entry and uninstall key as they were. The message is looked
        /// for in Older.log, which is named after the older suite file.
        /// </summary>
        [Fact]
        public void DowngradeIsRefusedAndChangesNothing()
        {
            using (var machine = new Machine())
            {
                string newer = machine.Write("Newer.xml", Machine.SuiteXml(registration: Registration, suiteVersion: "2.0.0"));
                string older = machine.Write("Older.xml", Machine.SuiteXml(registration: Registration));
                Run(machine, 0, $"-task install -suite \"{newer}\"");

                Run(machine, 4, $"-task install -suite \"{older}\"");
                Assert.NotNull(Tracking().SelectSingleNode("//Suite[@Id='TestSuite' and @Version='2.0.0']"));
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(UninstallKey))
                {
                    Assert.Equal("2.0.0", key?.GetValue("DisplayVersion"));
                }
                Assert.Contains("higher version of this product already installed", Log(machine, "Older"));
            }
        }

        /// <summary>
        /// Colour=blue on the command line wins over the data store's Set, whether that Set gives
        /// "red" or null.
        /// </summary>
        [Theory]
        [InlineData("\"red\"")]
        [InlineData("null")]
        public void PublicPropertyOverridesDataStoreDefault(string colour)
        {
            using (var machine = new Machine())
            {
                string suite = machine.Write("Suite.xml", ColourSuite(machine, colour));
                Run(machine, 0, $"-task install -suite \"{suite}\" Colour=blue");
                Assert.Equal("blue", File.ReadAllText(Path.Combine(machine.Folder, "colour.txt")).Trim());
            }
        }

        /// <summary>
        /// -options reads the arguments from a file. The -suite=path form is accepted there, and a
        /// property in the file applies just as it would on the command line.
        /// </summary>
        [Fact]
        public void OptionsFileGivesTaskSuiteAndProperty()
        {
            using (var machine = new Machine())
            {
                string suite = machine.Write("Suite.xml", ColourSuite(machine));
                string options = machine.Write("options.txt", $"-task install -suite=\"{suite}\" Colour=green");
                Run(machine, 0, $"-options \"{options}\"");
                Assert.Equal("green", File.ReadAllText(Path.Combine(machine.Folder, "colour.txt")).Trim());
            }
        }

        /// <summary>
        /// Terminate comes before the InstallPackage step, so the run stops with exit code 4 before
        /// After writes its file, and the reason goes to the log.
        /// </summary>
        [Fact]
        public void TerminateEndsTheTaskWithItsReason()
        {
            using (var machine = new Machine())
            {
                string after = Path.Combine(machine.Folder, "after.txt");
                string suite = machine.Write("Suite.xml", Machine.SuiteXml(
                    packages: $"<ExecutablePackage Name='After'><File>/bin/sh</File><Installation><Command>/bin/sh -c \"echo &gt; '{after}'\"</Command></Installation></ExecutablePackage>",
                    onInstall: "<SystemAlteration><Terminate Reason='Not on this machine.' /><InstallPackage Package='After' /></SystemAlteration>"));
                Run(machine, 4, $"-task install -suite \"{suite}\"");
                Assert.False(File.Exists(after));
                Assert.Contains("Not on this machine.", Log(machine));
            }
        }

        /// <summary>
        /// After an install, removeorrepair offers a choice: the button text names it, followed by
        /// OK. Repair keeps the one product and gives it a reinstall mode. Uninstall removes the
        /// product and exits with 0. Cancel exits with 5 and leaves the product untouched.
        /// </summary>
        [Theory]
        [InlineData("Repair", 0)]
        [InlineData("Uninstall", 0)]
        [InlineData("Cancel", 5)]
        public void RemoveOrRepairDoesWhatTheUserChooses(string button, int exitCode)
        {
            using (var machine = new Machine())
            {
                string msi = machine.BuildPackage("Product.wxs");
                string package = "<SystemAlteration><InstallPackage Package='Product' /></SystemAlteration>";
                string suite = machine.Write("Suite.xml", Machine.SuiteXml(
                    packages: $"<MSIPackage Name='Product' Track='true'><File>{Path.GetFileName(msi)}</File></MSIPackage>", onInstall: package,
                    onRemove: package.Replace("Install", "Remove"), onRepair: package.Replace("Install", "Repair"), registration: Registration));
                Run(machine, 0, $"-task install -suite \"{suite}\"");

                Run(machine, exitCode, $"-task removeorrepair -suite \"{suite}\"", button + "|OK");
                string[] products = Products(machine);
                // Products is read even after Uninstall, so the msi folder is expected to remain,
                // empty.
                Assert.Equal(button == "Uninstall", products.Length == 0);
                Assert.Equal(button == "Repair", products.Length == 1 && File.ReadAllText(products[0]).Contains("LastReinstallMode=900"));
            }
        }

        /// <summary>
        /// Answering No at the -confirm prompt exits with 5 before anything is registered.
        /// </summary>
        [Fact]
        public void NoToTheConfirmationChangesNothing()
        {
            using (var machine = new Machine())
            {
                string suite = machine.Write("Suite.xml", Machine.SuiteXml(registration: Registration));
                Run(machine, 5, $"-task install -suite \"{suite}\" -confirm", "No");
                Assert.Null(Registry.LocalMachine.OpenSubKey(UninstallKey));
            }
        }

        /// <summary>
        /// A RequiresRestart of true in the data store makes the run ask for a restart at the
        /// outcome screen. Only Yes puts the shutdown request line into the output, and the exit
        /// code is 0 either way.
        /// </summary>
        [Theory]
        [InlineData("Yes", true)]
        [InlineData("No", false)]
        public void RestartIsRequestedWhenTheUserAgrees(string button, bool requested)
        {
            using (var machine = new Machine())
            {
                string suite = machine.Write("Suite.xml", Machine.SuiteXml(dataStore: "<Set Name='RequiresRestart'>true</Set>"));
                string output = Run(machine, 0, $"-task install -suite \"{suite}\" -uilevel outcome", button + "|OK");
                Assert.Equal(requested, output.Contains("Win32Shutdown requested: Flags=6"));
            }
        }

        /// <summary>
        /// With no buttons, Run adds -uilevel none. removeorrepair then exits with 1, logs the
        /// reason and registers nothing.
        /// </summary>
        [Fact]
        public void RemoveOrRepairWithoutFullInterfaceIsRefused()
        {
            using (var machine = new Machine())
            {
                string suite = machine.Write("Suite.xml", Machine.SuiteXml(registration: Registration));
                Run(machine, 1, $"-task removeorrepair -suite \"{suite}\"");
                Assert.Contains("RemoveOrRepair was specified with no User Interface", Log(machine));
                Assert.Null(Registry.LocalMachine.OpenSubKey(UninstallKey));
            }
        }

        /// <summary>
        /// A suite whose one package writes the Colour item into colour.txt; the DataRef fills [C]
        /// in the command with that item's value. colour is the data store expression, which needs
        /// quotes for a string.
        /// </summary>
        private static string ColourSuite(Machine machine, string colour = "\"red\"")
        {
            return Machine.SuiteXml(
                dataStore: $"<Set Name='Colour'>{colour}</Set>",
                packages: $"<ExecutablePackage Name='Paint'><File>/bin/sh</File><Installation><Command>/bin/sh -c \"echo [C] &gt; '{Path.Combine(machine.Folder, "colour.txt")}'\"<DataRef Name='C' Item='Colour' /></Command></Installation></ExecutablePackage>",
                onInstall: "<SystemAlteration><InstallPackage Package='Paint' /></SystemAlteration>");
        }

        /// <summary>Runs Chainer.exe with the logs in the folder: without a window, unless buttons are to be clicked.</summary>
        private static string Run(Machine machine, int exitCode, string arguments, string buttons = null)
        {
            // buttons are passed to Machine.RunChainer unchanged, as in "Repair|OK", together with
            // the expected exit code.
            return Machine.RunChainer(exitCode, $"{arguments}{(buttons == null ? " -uilevel none" : "")} -logdir \"{Path.Combine(machine.Folder, "logs")}\"", buttons);
        }

        private static string[] Products(Machine machine)
        {
            // The msi folder must exist, because GetFiles throws on a missing folder.
            return Directory.GetFiles(Path.Combine(machine.Folder, "msi"), "*.product");
        }

        private static string Log(Machine machine, string suite = "Suite")
        {
            // Each log is named after its suite file, so the default is Suite.log.
            return File.ReadAllText(Path.Combine(machine.Folder, "logs", suite + ".log"));
        }

        private static XmlDocument Tracking()
        {
            var document = new XmlDocument();
            document.Load(Machine.TrackingFile);
            return document;
        }
    }
}
