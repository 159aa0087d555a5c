using System;
using System.Diagnostics;
using System.Text;
using System.Xml;
using System.Xml.XPath;
using Garletor.Tools.Chainer.Customisation;
using Garletor.Tools.Common;

namespace Garletor.Tools.Chainer
{
    /// <summary>
    /// Responsible for tracking the packages we've deployed, so that we can tell if two packages
    /// want to register the same file - the second one to deploy would fail with access denied,
    /// because the first one set's its attributes to Hidden System.
    /// </summary>
    internal class PackageTracker
    {
        /// <summary>Where we keep a list of packages we've deployed</summary>
        private readonly PathString packageTrackingFilePath;
        /// <summary>The don't-care placeholder for opportunistic registrations</summary>
        private const string PHANTOM_SUITE_ID = "^PHANTOM^";
        /// <summary>The current IDs</summary>
        private readonly string currentSuiteID;
        /// <summary>
        /// This is the version of the running suite. It is compared with the version stored in the
        /// tracking file to tell an upgrade, a downgrade or a rerun of the same version.
        /// </summary>
        private readonly Version suiteVersion;
        /// <summary>The XmlDocument onto which the tracking document is loaded for interrogation of writing</summary>
        private readonly XmlDocument document = new XmlDocument();

        /// <summary>
        /// Creates a tracker for the given suite, creating the tracking file if it doesn't exist yet.
        /// </summary>
        /// <param name="loadedSuiteID">This suite's ID</param>
        /// <param name="loadedSuiteVersion">This suite's version</param>
        internal PackageTracker(string loadedSuiteID, Version loadedSuiteVersion)
        {
            Trace.WriteLine("In PackageTracker.PackageTracker");
            if (loadedSuiteID == null)
            {
                throw new ArgumentNullException(nameof(loadedSuiteID));
            }
            if (loadedSuiteVersion == null)
            {
                throw new ArgumentNullException(nameof(loadedSuiteVersion));
            }

            currentSuiteID = loadedSuiteID;
            suiteVersion = loadedSuiteVersion;


            // Ensure file exists with at least one entry (just the PHANTOM one)
            packageTrackingFilePath = new FileSpy().SpecialFolderPath(Environment.SpecialFolder.CommonApplicationData);
            // The file is shared by every suite on the machine. It is kept per machine, not per
            // user, so suites run by different users see the same registrations.
            packageTrackingFilePath /= new PathString(@"Drarovex\Chainer\PackageTracking.xml");
            System.IO.Directory.CreateDirectory(packageTrackingFilePath.Parent().ToString());
            // A new file always starts with the phantom suite. Because of that, phantom
            // registration always finds its Suite element.
            if (!System.IO.File.Exists(packageTrackingFilePath.ToString()))
            {
                Program.Logger.TrackingLog.Info("Creating tracking file.");
                System.IO.File.WriteAllText(
                    packageTrackingFilePath.ToString(),
                    $@"<?xml version='1.0' encoding='UTF-8' standalone='yes'?><Tracker Version='1.0'><Suite Id='{PHANTOM_SUITE_ID}' Version='1.0.0' /></Tracker>", 
                    Encoding.UTF8
                    );
            }

            Trace.WriteLine("Out PackageTracker.PackageTracker");
        }

        /// <summary>
        /// Is the package registered for my suite?
        /// </summary>
        /// <param name="packageID">Reference ID of the package in question</param>
        /// <returns></returns>
        internal bool IsPackageRegisteredInSuite(Guid packageID)
        {
            Trace.WriteLine("PackageTracker.IsPackageRegisteredInSuite");
            // Guid.Empty is refused so that no registration can stand for a package without an ID.
            // The same guard is repeated in every public package method.
            if (packageID == Guid.Empty)
            {
                throw new ArgumentException("Tracked packages must have an ID.");
            }
            return IsPackageRegisteredInSuite(packageID, currentSuiteID);
        }

        /// <summary>
        /// Is the package registered for myself - as a placeholder, i.e., a notional suite that's
        /// intentionally unreal and never removed?
        /// </summary>
        /// <param name="packageID">Reference ID of the package in question</param>
        /// <returns></returns>
        internal bool IsPackagePhantomRegistered(Guid packageID)
        {
            Trace.WriteLine("PackageTracker.IsPackagePhantomRegistered");
            if (packageID == Guid.Empty)
            {
                throw new ArgumentException("Tracked packages must have an ID.");
            }
            return IsPackageRegisteredInSuite(packageID, PHANTOM_SUITE_ID);
        }

        /// <summary>
        /// Do we know this package from anywhere? Might have been registered by another suite
        /// or by myself.
        /// </summary>
        /// <param name="packageID">Reference ID of the package in question</param>
        /// <returns></returns>
        internal bool IsPackageRegisteredAnywhere(Guid packageID)
        {
            Trace.WriteLine("PackageTracker.IsPackageRegisteredAnywhere");
            if (packageID == Guid.Empty)
            {
                throw new ArgumentException("Tracked packages must have an ID.");
            }
            // This matches a package under any Suite element, phantom included.
            return RootNode.SelectSingleNode($"//Package[@Id='{packageID}']") != null;
        }

        /// <summary>
        /// Is the package registered for any suite other than me?
        /// </summary>
        /// <param name="packageID">Reference ID of the package in question</param>
        /// <returns></returns>
        internal bool IsPackageRegisteredForAnyOtherSuite(Guid packageID)
        {
            Trace.WriteLine("PackageTracker.IsPackageRegisteredForAnyOtherSuite");
            if (packageID == Guid.Empty)
            {
                throw new ArgumentException("Tracked packages must have an ID.");
            }
            // Packages held only by this suite or by the phantom suite do not count. The IDs are
            // inserted straight into the XPath, so a suite ID containing an apostrophe would break
            // the expression.
            return RootNode.SelectSingleNode($"//Suite[@Id != '{PHANTOM_SUITE_ID}' and @Id != '{currentSuiteID}']/Package[@Id = '{packageID}']") != null;
        }

        /// <summary>
        /// Suite version registered: a nullable value - if the suite isn't already registered, we have
        /// no version number available.
        /// </summary>
        /// <returns>The extant version of this suite, if any; null otherwise.</returns>
        internal Version SuiteVersionRegistered()
        {
            Trace.WriteLine("PackageTracker.SuiteVersionRegistered");
            var node = RootNode.SelectSingleNode($"//Suite[@Id='{currentSuiteID}']");
            // This throws if the stored Version attribute is missing or is not a parsable version.
            return node == null ? null : new Version(node.GetAttribute("Version", ""));
        }

        /// <summary>
        /// Is the suite downgrading?
        /// </summary>
        /// <returns>True if suite is being downgraded, false otherwise.</returns>
        internal bool IsSuiteDowngrading()
        {
            Version suiteVersionRegistered = SuiteVersionRegistered();
            // An unregistered suite counts neither as a downgrade nor as the same version, so both
            // checks return false on a first install.
            return suiteVersionRegistered != null && suiteVersion < suiteVersionRegistered;
        }

        /// <summary>
        /// Is the suite the same?
        /// </summary>
        /// <returns>True if suite is the same, false otherwise.</returns>
        internal bool IsSuiteSame()
        {
            Version suiteVersionRegistered = SuiteVersionRegistered();
            return suiteVersionRegistered != null && suiteVersion == suiteVersionRegistered;
        }

        // Suites: aggregate achievement

        /// <summary>
        /// Registers this suite. Be aware that if we find that this suite is already registered,
        /// <code>Register</code> will do nothing.
        /// </summary>
        internal void RegisterSuite()
        {
            Trace.WriteLine("In PackageTracker.RegisterSuite");
            Program.Logger.TrackingLog.Info($"Registering suite {currentSuiteID} (version {suiteVersion}).");
            Version extantVersion = SuiteVersionRegistered();
            if (extantVersion != null)
            {
                Program.Logger.TrackingLog.Info("Suite already registered.");
            }
            else
            {
                // The new Suite element is prepended, so after MoveToFirstChild the navigator sits
                // on it and the attributes go onto it, not onto an older sibling.
                XPathNavigator navigator = RootNode.SelectSingleNode("/Tracker");
                navigator.PrependChildElement(null, "Suite", null, null);
                navigator.MoveToFirstChild();
                navigator.CreateAttribute(null, "Id", null, currentSuiteID);
                navigator.CreateAttribute(null, "Version", null, suiteVersion.ToString());
                Save();
            }
            Trace.WriteLine("Out PackageTracker.RegisterSuite");
        }

        /// <summary>
        /// Deregisters this suite.
        /// </summary>
        internal void DeregisterSuite()
        {
            Trace.WriteLine("In PackageTracker.DeregisterSuite");
            Program.Logger.TrackingLog.Info($"Deregistering suite {currentSuiteID} (version {suiteVersion}).");
            // Both ID and version must match, so a registration stored under a different version
            // is left in place. Its package entries are removed together with it.
            XPathNavigator node = RootNode.SelectSingleNode($"//Suite[@Id='{currentSuiteID}' and @Version='{suiteVersion}']");
            if (node != null)
            {
                node.DeleteSelf();
                Save();
            }
            Trace.WriteLine("Out PackageTracker.DeregisterSuite");
        }

        /// <summary>
        /// Updates an already registered suite's version.
        /// </summary>
        internal void UpdateSuiteVersion()
        {
            Trace.WriteLine("In PackageTracker.UpdateSuiteVersion");
            Program.Logger.TrackingLog.Info($"Setting suite {currentSuiteID} to version {suiteVersion}.");
            // This assumes the suite is already registered. If it is not, the navigator is null
            // and the call throws.
            XPathNavigator navigator = RootNode.SelectSingleNode($"//Suite[@Id='{currentSuiteID}']");
            navigator.MoveToAttribute("Version", "");
            navigator.SetValue(suiteVersion.ToString());
            Save();
            Trace.WriteLine("Out PackageTracker.UpdateSuiteVersion");
        }

        // Packages: atomic achievement

        /// <summary>
        /// Register package for current suite. Be aware that if we find that this package is already registered,
        /// <code>Register</code> will do nothing.
        /// </summary>
        /// <param name="packageID">Reference ID of the package</param>
        internal void Register(Guid packageID)
        {
            Trace.WriteLine("PackageTracker.Register");
            if (packageID == Guid.Empty)
            {
                throw new ArgumentException("Tracked packages must have an ID.");
            }
            Register(packageID, currentSuiteID);
        }

        /// <summary>
        /// Register package for the phantom suite such that it always appears to have been installed (ideal for opportunistic registrations)
        /// and will never be deregistered by anyone.
        ///
        /// Be aware that if we find that this package is already registered, <code>Register</code> will do nothing.
        /// </summary>
        /// <param name="packageID">Reference ID of the package</param>
        internal void PhantomRegister(Guid packageID)
        {
            Trace.WriteLine("PackageTracker.PhantomRegister");
            if (packageID == Guid.Empty)
            {
                throw new ArgumentException("Tracked packages must have an ID.");
            }
            Register(packageID, PHANTOM_SUITE_ID);
        }

        /// <summary>
        /// Deregisters a package for the current suite. Be aware that if we find that the
        /// package isn't registered, <code>Deregister</code> will do nothing.
        /// </summary>
        /// <param name="packageID">Reference ID of the package.</param>
        internal void Deregister(Guid packageID)
        {
            Trace.WriteLine("PackageTracker.Deregister");
            if (packageID == Guid.Empty)
            {
                throw new ArgumentException("Tracked packages must have an ID.");
            }
            Deregister(packageID, currentSuiteID);
        }

        /// <summary>
        /// Deregisters a package from the phantom suite. Be aware that if we find that the
        /// package isn't registered there, nothing will be done.
        /// </summary>
        /// <param name="packageID">Reference ID of the package.</param>
        internal void PhantomDeregister(Guid packageID)
        {
            Trace.WriteLine("PackageTracker.PhantomDeregister");
            if (packageID == Guid.Empty)
            {
                throw new ArgumentException("Tracked packages must have an ID.");
            }
            Deregister(packageID, PHANTOM_SUITE_ID);
        }

        // Suites and packages: primitives

        internal bool IsPackageRegisteredInSuite(Guid packageID, string suiteID)
        {
            return RootNode.SelectSingleNode($"//Suite[@Id='{suiteID}']/Package[@Id='{packageID}']") != null;
        }

        /// <summary>
        /// This is reached only through the public wrappers or direct callers. If suiteID has no
        /// Suite element, the navigator is null and prepending throws, so RegisterSuite must run
        /// before packages are added for this suite.
        /// </summary>
        internal void Register(Guid packageID, string suiteID)
        {
            Trace.WriteLine("In PackageTracker.Register");
            Program.Logger.TrackingLog.Info($"Registering package {packageID} in suite {suiteID}.");
            if (IsPackageRegisteredInSuite(packageID, suiteID))
            {
                Program.Logger.TrackingLog.Info($"Package {packageID} already registered in suite {suiteID}.");
            }
            else
            {
                XPathNavigator navigator = RootNode.SelectSingleNode($"//Suite[@Id='{suiteID}']");
                // The same prepend-then-first-child pattern as in RegisterSuite puts the Id on the
                // new Package element.
                navigator.PrependChildElement(null, "Package", null, null);
                navigator.MoveToFirstChild();
                navigator.CreateAttribute(null, "Id", null, packageID.ToString());
                Save();
            }
            Trace.WriteLine("Out PackageTracker.Register");
        }

        private void Deregister(Guid packageID, string suiteID)
        {
            Trace.WriteLine("In PackageTracker.Deregister");
            Program.Logger.TrackingLog.Info($"Deregistering package {packageID} from suite {suiteID}.");
            if (!IsPackageRegisteredInSuite(packageID, suiteID))
            {
                Program.Logger.TrackingLog.Info($"Package {packageID} isn't registered in suite {suiteID}.");
            }
            else
            {
                XPathNavigator node = RootNode.SelectSingleNode($"//Suite[@Id='{suiteID}']/Package[@Id='{packageID}']");
                node.DeleteSelf();
                Save();
            }
            Trace.WriteLine("Out PackageTracker.Deregister");
        }

        /// <summary>
        /// Each change saves the whole document right away, so every registration step is kept on
        /// disk even if a later step fails.
        /// </summary>
        private void Save()
        {
            Trace.WriteLine("In PackageTracker.Save");
            document.Save(packageTrackingFilePath.ToString());
            Trace.WriteLine("Out PackageTracker.Save");
        }

        /// <summary>
        /// Every access reloads the file from disk, discarding anything in memory, so each query
        /// sees changes saved by other processes. Each change must therefore load, modify and save
        /// within one operation, which Save always does.
        /// </summary>
        private XPathNavigator RootNode
        {
            get
            {
                document.Load(packageTrackingFilePath.ToString());
                return document.CreateNavigator();
            }
        }
    }
}
