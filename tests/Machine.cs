using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Garletor.Tools.Chainer;
using log4net.Core;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Garletor.Tools.Chainer.Tests
{
    /// <summary>
    /// What a test needs of the machine, and puts back after: a temporary folder that the Windows
    /// Installer stand-in keeps its state in, the tracking file, and the uninstall keys of the
    /// test suites. In-process tests get the program's logger, writing into the folder.
    /// </summary>
    public class Machine : IDisposable
    {
        public static readonly string Bin = Path.GetDirectoryName(typeof(Machine).Assembly.Location);
        public static readonly string TrackingFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Drarovex", "Chainer", "PackageTracking.xml");
        private const string UninstallKey = ARPSettings.UNINSTALL_KEY_PATH + @"\";

        private readonly string savedTracking;

        public string Folder { get; } = Path.Combine(Path.GetTempPath(), "chainer-test-" + Guid.NewGuid().ToString("N"));

        public Machine()
        {
            Directory.CreateDirectory(Folder);
            Environment.SetEnvironmentVariable("MSI_STANDIN_STATE", Path.Combine(Folder, "msi"));
            savedTracking = File.Exists(TrackingFile) ? File.ReadAllText(TrackingFile) : null;
            if (Program.Logger == null)
            {
                Program.Logger = new LogCoordinator(new Common.PathString(Path.Combine(Path.GetTempPath(), "chainer-test-logs")), "Tests", Level.All);
            }
            Program.Interface.Level = Customisation.UserInterfaceLevel.None;
        }

        public void Dispose()
        {
            if (savedTracking == null)
            {
                File.Delete(TrackingFile);
            }
            else
            {
                File.WriteAllText(TrackingFile, savedTracking);
            }
            foreach (string suite in new[] { "TestSuite", "OtherSuite" })
            {
                Registry.LocalMachine.DeleteSubKeyTree(UninstallKey + suite, false);
            }
            Directory.Delete(Folder, true);
        }

        /// <summary>Writes a file into the folder and gives its path.</summary>
        public string Write(string name, string text)
        {
            string path = Path.Combine(Folder, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// A suite file's text with the given parts; a part left out is empty (and registration,
        /// which is optional, absent).
        /// </summary>
        public static string SuiteXml(string packages = "", string onInstall = "", string onRemove = "", string onRepair = "",
            string dataStore = "", string registration = "", string suiteVersion = "1.0.0", string suiteID = "TestSuite", string ui = "")
        {
            return $@"<Suite xmlns='http://www.garletor.com/chainer/Suite.xsd' SchemaVersion='1.8' SuiteVersion='{suiteVersion}' SuiteID='{suiteID}'>
  {registration}<DataStore>{dataStore}</DataStore><Interface>{ui}</Interface><Packages>{packages}</Packages>
  <OnInstall>{onInstall}</OnInstall><OnRemove>{onRemove}</OnRemove><OnRepair>{onRepair}</OnRepair></Suite>";
        }

        /// <summary>Loads a suite file written into the folder, as the program does.</summary>
        internal Suite LoadSuite(string xml, string name = "Suite.xml")
        {
            Common.PathString path = new Common.PathString(Write(name, xml));
            Common.FileSpy.SuiteFolder = path.Parent();
            Customisation.ChainerServices.Packages.Clear();
            return new Suite(path);
        }

        /// <summary>Builds an installer package from a WiX source in Data with wixl.</summary>
        public string BuildPackage(string wxsName, string version = "1.0.0")
        {
            string msi = Path.Combine(Folder, Path.GetFileNameWithoutExtension(wxsName) + "-" + version + ".msi");
            Assert.Equal(0, Execute("wixl", $"-D Version={version} -o \"{msi}\" \"{Path.Combine(Bin, "Data", wxsName)}\"", out _));
            return msi;
        }

        /// <summary>
        /// Runs Chainer.exe with Mono, checks its exit code and gives its output, clicking, as a
        /// person would, each button whose text matches the pattern buttons that it shows.
        /// </summary>
        public static string RunChainer(int expectedExitCode, string arguments, string buttons = null)
        {
            int exitCode = Execute("mono", $"\"{Path.Combine(Bin, "Chainer.exe")}\" {arguments}", out string output, buttons);
            Assert.True(exitCode == expectedExitCode, $"Chainer.exe {arguments} exited with {exitCode}.\n{output}");
            return output;
        }

        public static int Execute(string program, string arguments, out string output, string buttons = null)
        {
            ProcessStartInfo info = new ProcessStartInfo(program, arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using (Process process = Process.Start(info))
            {
                var error = process.StandardError.ReadToEndAsync();
                var standard = process.StandardOutput.ReadToEndAsync();
                while (!process.WaitForExit(500))
                {
                    if (buttons != null)
                    {
                        Execute("sh", $"-c \"for w in $(xdotool search --onlyvisible --name '^({buttons})$'); do xdotool mousemove --window $w 3 3 click 1; done\"", out _);
                    }
                    Assert.True(process.StartTime.AddMinutes(2) > DateTime.Now, program + " " + arguments + " did not end.");
                }
                output = standard.Result + error.Result;
                return process.ExitCode;
            }
        }
    }
}
