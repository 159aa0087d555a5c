using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Security.AccessControl;
using Garletor.Tools.Chainer.Customisation;
using Garletor.Tools.Common;
using Garletor.Tools.Msi;
using static Garletor.Tools.Msi.API;


namespace Garletor.Tools.Chainer
{
    /// <summary>
    /// Wraps one Windows Installer package. A tracked package is identified by its upgrade code, so
    /// any installed version in the family counts; an untracked one is identified only by its
    /// product code, so only that exact product counts.
    /// </summary>
    internal class MSIPackage: InstallerPackage
    {
        // Temporary PathString, used for constructing paths without requiring/checking the existence of any elements.
        private static readonly PathString DUMMY_PACKAGE_PATH = new PathString(Path.GetTempPath()) / new PathString("nul");

        private const int ERROR_SUCCESS = 0;

        // XP
        private const int ERROR_SUCCESS_REBOOT_INITIATED = 1641;

        // Vista, same as: Windows8.1, Windows10
        private const int ERROR_SUCCESS_REBOOT_REQUIRED = 3010;
        private const int MSI_ERROR_USER_CANCELLED = 2322;
        private const int MSI_ERROR_USER_ABORT = 2367;
        private const int ERROR_INSTALL_USEREXIT = 1602;
        private const int ERROR_INSTALL_FAILURE = 1603;
        
        private const string REPORT_NO_PRODUCT_CODE = "Could not find a product code in the MSI, '{0}'.";
        private const string REPORT_NO_UPGRADE_CODE = "No package ID was provided in the suite and the MSI '{0}' has no upgrade code property.";
        private const string REPORT_NO_PRODUCT_VERSION = "Could not find a product version in the MSI, '{0}'.";
        private const string REPORT_CANT_EXTRACT_PROPERTY = "Can't extract the property, '{0}', from the MSI, '{1}'.";

        private readonly System.Guid productCodeGuid;
        private readonly System.Guid upgradeCode;
        private readonly System.Version productVersion;
        private ReinstallMode reinstallFlags = ReinstallMode.FILEOLDERVERSION | 
                                                ReinstallMode.MACHINEDATA | 
                                                ReinstallMode.SHORTCUT | 
                                                ReinstallMode.USERDATA;
        private IDictionary<string, TokenString> installProperties = 
            new Dictionary<string, TokenString>();
        private IDictionary<string, TokenString> removeProperties = 
            new Dictionary<string, TokenString>();
        private readonly MSIUI MSIUIInstance;
        private readonly bool isPackageTracked;
        /// <summary>
        /// Such a package knows its upgrade code and finds its installed product by family, as a
        /// tracked one does, without taking part in tracking.
        /// </summary>
        private readonly bool removeAnyVersion;

        internal MSIPackage(string name, bool isTracked, TokenString pathToPackage, bool removeAnyVersion): 
            base(name, pathToPackage)
        {
            Trace.WriteLine("In MSIPackage.MSIPackage");
            isPackageTracked = isTracked;
            this.removeAnyVersion = removeAnyVersion;
            MSIUIInstance = new MSIUI(Cancel);
            PathString MSIPath = 
                ExpandedPackageSourcePath;
            string tempString;

            // Find the upgrade code, if the MSI is intended for multiple installation packages.
            if (isTracked || removeAnyVersion)
            {
                tempString = ExtractPropertyValue(MSIPath, "UpgradeCode");
                if (tempString == "")
                {
                    throw new MSIException(string.Format(REPORT_NO_UPGRADE_CODE, MSIPath));
                }
                upgradeCode = new System.Guid(tempString);
            }
            else
            {
                upgradeCode = System.Guid.Empty;
            }

            // Find the product code.
            productCodeGuid = 
                new System.Guid(ExtractPropertyValue(MSIPath, "ProductCode"));
            // The Guid constructor throws on an empty string, so a missing ProductCode raises a
            // format error before this check is reached. The check only catches an explicit
            // all-zero GUID.
            if (productCodeGuid == System.Guid.Empty)
            {
                throw new MSIException(string.Format(REPORT_NO_PRODUCT_CODE, MSIPath));
            }

            // Find the product version.
            tempString = ExtractPropertyValue(MSIPath, "ProductVersion");
            if (tempString == "")
            {
                throw new MSIException(string.Format(REPORT_NO_PRODUCT_VERSION, MSIPath));
            }
            productVersion = new System.Version(tempString);
            // Remove any weirdness in version numbering.
            productVersion = new System.Version(productVersion.Major,
                                                productVersion.Minor,
                                                productVersion.Build);
            // For a package read from disk: the product code is always set, and the upgrade code
            // is set exactly when the package is tracked or removes any version.
            Trace.Assert(productVersion != null && 
                         productCodeGuid != System.Guid.Empty && 
                         (((isPackageTracked || removeAnyVersion) && 
                             upgradeCode != System.Guid.Empty) || 
                          (!isPackageTracked && !removeAnyVersion && 
                             upgradeCode == System.Guid.Empty)));
            Trace.WriteLine("Out MSIPackage.MSIPackage");
        }

        /// <summary>
        /// Builds a package known only by a GUID, with no MSI file to read, so the source path is a
        /// placeholder under the temp folder and productVersion stays null. Only removal, repair
        /// and state queries can work from this form, because install needs the file.
        /// </summary>
        internal MSIPackage(string name, bool isTracked, System.Guid identifyingGuid, bool removeAnyVersion):
            base(name, new TokenString(DUMMY_PACKAGE_PATH.ToString()))
        {
            Trace.WriteLine("In MSIPackage.MSIPackage");
            if (identifyingGuid == System.Guid.Empty)
            {
                throw new System.ArgumentException("MSIPackage guid cannot be empty.");
            }
            isPackageTracked = isTracked;
            this.removeAnyVersion = removeAnyVersion;
            MSIUIInstance = new MSIUI(Cancel);
            // A tracked package, or one that removes any version, keeps the GUID as its upgrade
            // code and an empty product code; any other keeps it as its product code. The
            // invariant asserted below relies on this split.
            if (isTracked || removeAnyVersion)
            {
                productCodeGuid = System.Guid.Empty;
                upgradeCode = identifyingGuid;
            }
            else
            {
                productCodeGuid = identifyingGuid;
                upgradeCode = System.Guid.Empty;
            }
            productVersion = null;
            Trace.Assert(productVersion == null && 
                         (((isPackageTracked || removeAnyVersion) && 
                             upgradeCode != System.Guid.Empty && 
                             productCodeGuid == System.Guid.Empty) || 
                          (!isPackageTracked && !removeAnyVersion && 
                             upgradeCode == System.Guid.Empty && 
                             productCodeGuid != System.Guid.Empty)));
            Trace.WriteLine("Out MSIPackage.MSIPackage");
        }

        internal override void Install()
        {
            Trace.WriteLine("In MSIPackage.Install");
            // Suite has determined that we want to install this package. Is it already installed, or do we need to do an install?
            Program.Logger.Log.Info(string.Format(REPORT_INSTALLING_PACKAGE, 
                                                  Name));
            // Works on a copy so that adding REBOOT and FROMCHAINER in PerformInstallation never
            // changes the configured installProperties. Without the copy, later calls and ToString
            // would show those keys.
            IDictionary<string, TokenString> properties = 
                new Dictionary<string, TokenString>(installProperties);
            bool isPatch = IsPatchInstallation(properties);
            System.Version version = InstalledVersion();
            opResult = TaskResult.Success;
            // Skips the install only when the same version is present and every feature named in
            // ADDLOCAL or REMOVE already matches. A patch always runs, because a matching version
            // says nothing about whether the patch is already applied.
            if ((!isPatch) && 
                (FeatureStatesMatchSelection(properties)) && 
                (version != null) && 
                (version == productVersion))
            {
                Program.Logger.Log.Info(string.Format(REPORT_ALREADY_INSTALLED, 
                                                      Name));
                if (isPackageTracked)
                {
                    // Update the tracking list.
                    if (!Program.Tracker.IsPackageRegisteredAnywhere(upgradeCode))
                    {
                        // Phantom register, in case the external installer fails to
                        // set registration for the package we are verifying.
                        Program.Tracker.PhantomRegister(upgradeCode);
                    }
                    Program.Tracker.Register(upgradeCode);
                }
            }
            else if ((!isPatch) && 
                     (version != null) && 
                     (version > productVersion))
            {
                // There's a newer version of this product installed. Chainer is not smart enough to understand 
                // which is the latest version, or whether the feature selection reflects what will be required 
                // in the context of the newer version, therefore report that the package is already installed
                // and on the tracking list, if we are tracking it.
                if (FeatureStatesMatchSelection(properties))
                {
                    Program.Logger.Log.Info(string.Format(REPORT_HIGHER_VERSION_INSTALLED, 
                                                          Name, 
                                                          version));    
                    if (isPackageTracked)
                    {
                        // Update the tracking list.
                        if (!Program.Tracker.IsPackageRegisteredAnywhere(upgradeCode))
                        {
                            // Phantom register, in case the external installer fails to
                            // set registration for the package we are verifying.
                            Program.Tracker.PhantomRegister(upgradeCode);
                        }
                        Program.Tracker.Register(upgradeCode);
                    }
                }
                else
                {
                    // We do not manage rolling back or adding features to a later version, 
                    // so report an error for this situation.
                    opResult = new TaskResult(
                                   new Error(
                                       string.Format(REPORT_HIGHER_VERSION_FEATURES_MISMATCH, 
                                                     Name, 
                                                     version)));
                }
            }
            else 
            {
                // Either this is a patch (which we assume has some mechanism to check whether it is
                // applicable to the installed version of the same product and abort if not)), 
                // or there is no version on the system, or this will be an upgrade of the product, 
                // or this will be a repair (which includes the possibility of feature changes).
                // In all these situations, we allow the package installer to manage the situation.
                if (isPatch)
                {
                    Program.Logger.Log.Info(string.Format(REPORT_PATCH_REINSTALL, 
                                                          Name));
                }
                else if (version == null)
                {
                    Program.Logger.Log.Info(string.Format(REPORT_NEW_INSTALL, 
                                                          Name));
                }
                else if (version < productVersion)
                {
                    Program.Logger.Log.Info(string.Format(REPORT_UPGRADE_INSTALL, 
                                                          Name));
                }
                else
                {
                    Program.Logger.Log.Info(string.Format(REPORT_FEATURE_CHANGE, 
                                                          Name));
                }

                // If this package install is tracked, is not already present
                // and has some other package depending on it, we need to phantom 
                // register the package before we attempt the install. If the
                // package was present and not registered, application of the normal registration
                // is all that will be needed because insertion of the phantom
                // registration would be redundant.
                bool needsPhantomRegistration = 
                    (isPackageTracked && 
                    (version != null) && 
                    (!Program.Tracker.IsPackageRegisteredAnywhere(upgradeCode)));
                
                PerformInstallation(properties);
                // Registration follows only a successful install, so a cancelled or failed install
                // leaves the tracking record unchanged.
                if (opResult.Succeeded && isPackageTracked)
                { 
                    if (needsPhantomRegistration)
                    {
                        // Prepare for the possibility of a ButWithoutPkg verification failing.
                        Program.Tracker.PhantomRegister(upgradeCode);
                    }
                    Program.Tracker.Register(upgradeCode);
                }
            }
            Trace.WriteLine("Out MSIPackage.Install");
        }

        private void PerformInstallation(IDictionary<string, TokenString> properties)
        {
            Trace.WriteLine("In MSIPackage.PerformInstallation");
            // Force any reboot to be deferred to the end of the whole suite install process,
            // to avoid an odd synchronisation issue on Vista.
            properties["REBOOT"] = 
                new TokenString("R");
            // Tell the package we are using Chainer to start it off.
            if (!properties.ContainsKey("FROMCHAINER"))
            {
                properties.Add("FROMCHAINER", new TokenString("16309"));
            }

            // Install the package.
            try
            {
                Program.Logger.StartMSILog(MakeLogFileName("Install"));
                int result = API.InstallProduct(ExpandedPackageSourcePath.ToString(), 
                                                MakePropertyString(properties));
                switch (result)
                {
                    // Success includes results that ask for or start a reboot; the step still
                    // succeeds, and the restart is left to the suite.
                    case ERROR_SUCCESS:
                    case ERROR_SUCCESS_REBOOT_INITIATED:
                    case ERROR_SUCCESS_REBOOT_REQUIRED:
                        Program.Logger.Log.Info(string.Format(REPORT_SUCCESSFUL_INSTALLATION, 
                                                              Name));
                        break;
                    // The three user-exit codes become a Cancel result rather than an error, so
                    // the suite can tell an abort from a failure.
                    case ERROR_INSTALL_USEREXIT:
                    case MSI_ERROR_USER_CANCELLED:
                    case MSI_ERROR_USER_ABORT:
                        opResult = TaskResult.Cancel;
                        break;
                    // Any other code becomes an error whose text comes from the Win32 message for
                    // that number.
                    default:
                        opResult = new TaskResult(
                                        new Error(
                                            result, 
                                            string.Format(REPORT_INSTALL_ERROR, 
                                                          Name, 
                                                          new Win32Exception(result).Message)));
                        break;
                }
            }
            finally
            {
                // The MSI log is stopped in finally so a throwing InstallProduct still closes it
                // before the next package starts its own log.
                Program.Logger.StopMSILog();
                Trace.WriteLine("Out MSIPackage.PerformInstallation");
            }
        }

        internal override void Remove()
        {
            Trace.WriteLine("In MSIPackage.Remove");
            // Suite has determined that we should try to remove this package. 
            // Take appropriate action.
            Program.Logger.Log.Info(string.Format(REPORT_REMOVING_PACKAGE, 
                                                  Name));
            // Read once, before any tracker change. The branches below compare registration
            // records against this installed state.
            System.Version version = InstalledVersion();
            opResult = TaskResult.Success;
            if (!isPackageTracked)
            {
                // We just look at installed version, ignoring tracking.
                if (version == null)
                {
                    Program.Logger.Log.Info(string.Format(REPORT_NOT_PRESENT, 
                                                          Name));
                }
                else
                {
                    Program.Logger.Log.Info(string.Format(REPORT_NORMAL_REMOVAL, 
                                                          Name));
                    PerformRemoval();
                }
            }
            else if (!Program.Tracker.IsPackageRegisteredInSuite(upgradeCode))
            {
                Program.Logger.Log.Warn(string.Format(REPORT_MISSING_PACKAGE_REGISTRATION, 
                                                      Name));
                // Get tracking record to aggree with installed state.
                if (Program.Tracker.IsPackageRegisteredForAnyOtherSuite(upgradeCode))
                {
                    // Leave it present, for the sake of other suite use.
                    Program.Logger.Log.Info(string.Format(REPORT_RETAINING_REGISTERED_PACKAGE, 
                                                          Name));
                }
                else if (Program.Tracker.IsPackagePhantomRegistered(upgradeCode))
                {
                    // Leave it present, for the sake of other suite use.
                    Program.Logger.Log.Info(string.Format(REPORT_RETAINING_REGISTERED_PACKAGE, 
                                                          Name));
                    // Correct inteded failure to prevent premature removal.
                    Program.Tracker.PhantomDeregister(upgradeCode);
                }
                else
                {
                    // Nothing is using it, so remove it.
                    Program.Logger.Log.Info(string.Format(REPORT_REMOVING_UNREGISTERED_PACKAGE, 
                                                          Name));
                    // Nothing claims the package here, but it may already be absent. In that case
                    // removal is skipped and the step still succeeds.
                    if (version != null)
                    {
                        PerformRemoval();
                    }
                }
            }
            else if (version == null)
            {
                Program.Logger.Log.Warn(string.Format(REPORT_MISSING_REGISTERED_PACKAGE, 
                                                      Name));
                // Get tracking record to aggree with installed state.
                Program.Tracker.Deregister(upgradeCode);
                // The phantom record is dropped only when no other suite still claims the package.
                // Dropping it otherwise could let a later suite remove a package that is still in
                // use.
                if ((Program.Tracker.IsPackagePhantomRegistered(upgradeCode)) && 
                    (!Program.Tracker.IsPackageRegisteredForAnyOtherSuite(upgradeCode)))
                {
                    // The de-registration from this suite did not work because of a 
                    // verification error due to this being a phantom registered lookup.
                    // Fix the phantom registration now, if there is no need to use this
                    // package registration for any other suite that is phantom registered.
                    Program.Tracker.PhantomDeregister(upgradeCode);
                }
            }
            else if (Program.Tracker.IsPackageRegisteredForAnyOtherSuite(upgradeCode))
            {
                Program.Logger.Log.Info(string.Format(REPORT_PACKAGE_IN_USE, 
                                                      Name));
                Program.Tracker.Deregister(upgradeCode);
            }
            else if (Program.Tracker.IsPackagePhantomRegistered(upgradeCode))
            {
                Program.Logger.Log.Info(string.Format(REPORT_PACKAGE_IN_PHANTOM_USE, 
                                                      Name));
                // This is not intended to work, until the suite is manually re-validated,
                // but doing this method call allows normal tracking logic to succeed
                // later by deregistering the pseudo registration.
                Program.Tracker.Deregister(upgradeCode);
                // Correct intended failure to prevent premature removal.
                Program.Tracker.PhantomDeregister(upgradeCode);
            }
            else
            {
                Program.Logger.Log.Info(string.Format(REPORT_NO_REGISTRATIONS_SO_REMOVE, 
                                                      Name));
                PerformRemoval();
                // Deregisters only after a successful removal. If removal is cancelled or fails,
                // the registration stays so the suite still owns the installed product.
                if (opResult == TaskResult.Success)
                {
                    Program.Tracker.Deregister(upgradeCode);
                }
            }
            Trace.WriteLine("Out MSIPackage.Remove");
        }

        private void PerformRemoval()
        {
            Trace.WriteLine("In MSIPackage.PerformRemoval");
            // Ensure both reboot and remove are set appropriately.
            IDictionary<string, TokenString> properties = 
                new Dictionary<string, TokenString>(removeProperties);
            properties["REBOOT"] = 
                new TokenString("R");
            // REMOVE=ALL is the default; a configured REMOVE value that lists specific features
            // wins.
            if (!properties.ContainsKey("REMOVE"))
            {
                properties.Add("REMOVE", new TokenString("ALL"));
            }
            if (!properties.ContainsKey("FROMCHAINER"))
            {
                properties.Add("FROMCHAINER", new TokenString("16309"));
            }

            // Remove the package.
            try
            {
                Program.Logger.StartMSILog(MakeLogFileName("Remove"));
                // Removal goes through the installed product code, not the file, so it also works
                // for the GUID-only form and for a different installed version in the same family.
                int result = 
                    API.ConfigureProductEx(InstalledProductCode(), 
                                           API.INSTALLLEVEL_DEFAULT, 
                                           ConfigureState.INSTALLSTATE_ABSENT, 
                                           MakePropertyString(properties));
                switch (result)
                {
                    case ERROR_SUCCESS:
                    case ERROR_SUCCESS_REBOOT_INITIATED:
                    case ERROR_SUCCESS_REBOOT_REQUIRED:
                        Program.Logger.Log.Info(string.Format(REPORT_SUCCESSFUL_REMOVAL, 
                                                              Name));
                        break;
                    case ERROR_INSTALL_USEREXIT:
                    case MSI_ERROR_USER_CANCELLED:
                    case MSI_ERROR_USER_ABORT:
                        opResult = TaskResult.Cancel;
                        break;
                    default:
                        opResult = new TaskResult(
                                        new Error(
                                            result, 
                                            string.Format(REPORT_REMOVE_ERROR, 
                                                          Name, 
                                                          new Win32Exception(result).Message)));
                        break;
                }
            }
            finally
            {
                Program.Logger.StopMSILog();
                Trace.WriteLine("Out MSIPackage.PerformRemoval");
            }
        }

        internal override void Repair()
        {
            Trace.WriteLine("In MSIPackage.Repair");
            // Force a rewrite of the manifest, by tracking it. 
            Program.Logger.Log.Info(string.Format(REPORT_REPAIRING_PACKAGE, 
                                                  Name));
            opResult = TaskResult.Success;
            // Registers before checking presence, so even a package that is absent gets its
            // tracking record rewritten.
            if (isPackageTracked)
            {
                Program.Tracker.Register(upgradeCode);
            }
            // A product that is absent is reported and not reinstalled; opResult stays Success.
            if (InstalledVersion() == null)
            {
                // A removed package cannot be repaired.
                Program.Logger.Log.Info(string.Format(REPORT_NOT_PRESENT, 
                                                      Name));
            }
            else
            {
                // Temporary log file.
                try
                {
                    Program.Logger.StartMSILog(MakeLogFileName("Repair"));
                    // reinstallFlags defaults to FILEOLDERVERSION, MACHINEDATA, SHORTCUT and
                    // USERDATA, and RepairOptions can change it.
                    int result = API.ReinstallProduct(InstalledProductCode(), 
                                                      reinstallFlags);
                    switch (result)
                    {
                        case ERROR_SUCCESS:
                        case ERROR_SUCCESS_REBOOT_INITIATED:
                        case ERROR_SUCCESS_REBOOT_REQUIRED:
                            Program.Logger.Log.Info(string.Format(REPORT_SUCCESSFUL_REPAIR, 
                                                                  Name));
                            break;
                        case ERROR_INSTALL_USEREXIT:
                        case MSI_ERROR_USER_CANCELLED:
                        case MSI_ERROR_USER_ABORT:
                            opResult = TaskResult.Cancel;
                            break;
                        default:
                            opResult = new TaskResult(
                                            new Error(
                                                result, 
                                                string.Format(REPORT_REPAIR_ERROR, 
                                                              Name, 
                                                              new Win32Exception(result).Message)));
                            break;
                    }
                }
                finally
                {
                    Program.Logger.StopMSILog();
                }
            }
            Trace.WriteLine("Out MSIPackage.Repair");
        }

        /// <summary>
        /// Queries the MSI package for whether it is currently installed on the machine.
        /// </summary>
        /// <returns>A tri-state value: true = package installed; false = package not installed; 
        /// a null reference if the state of the package could not be determined.</returns>
        public override bool? IsInstalled()
        {
            Trace.WriteLine("MSIPackage.IsInstalled");
            // Uses this package's own product code, so for a tracked package read from disk a
            // different installed version in the family reads as not installed. For the GUID-only
            // tracked form the code is empty, so the result is always null.
            System.Guid productCode = PackageProductCode();
            if (productCode == System.Guid.Empty)
            {
                // Definitely indeterminate.
                return null;
            }
            ProductState productState;
            Utility.TranslateError(API.QueryProductState(productCode, out productState));
            // Advertised counts as installed here; InstallPath below requires the default (fully
            // installed) state.
            return ((productState == ProductState.STATE_ADVERTISED) || 
                    (productState == ProductState.STATE_DEFAULT));
        }

        /// <summary>
        /// Provides the install location of the installed product, if it is fully installed.
        /// </summary>
        public override PathString InstallPath
        {
            get
            {
                Trace.WriteLine("In MSIPackage.InstallPath.get");
                ProductState productState;
                Utility.TranslateError(API.QueryProductState(InstalledProductCode(), out productState));
                // Only a fully installed product reports a location. Advertised, absent or unknown
                // states return null.
                if (productState != ProductState.STATE_DEFAULT)
                {
                    return null;
                }
                string installLocation;
                Utility.TranslateError(API.GetProductInfo(InstalledProductCode(), 
                                                          "InstallLocation", 
                                                          out installLocation));
                Trace.WriteLine("Out MSIPackage.InstallPath.get");
                if (string.IsNullOrEmpty(installLocation))
                {
                    return null;
                }
                return new PathString(installLocation);
            }
        }

        /// <summary>
        /// Determines whether the package contains an update for an existing product version.
        /// </summary>
        /// <param name="properties">The dictionary of properties to be used during installation.</param>
        /// <returns>true if the PATCH property exists and has a none empty value, otherwise false.</returns>
        private bool IsPatchInstallation(IDictionary<string, TokenString> properties)
        {
            Trace.WriteLine("MSIPackage.IsPatchInstallation");
            TokenString patchProperty = null;
            if (properties.ContainsKey("PATCH"))
            {
                patchProperty = properties["PATCH"];
            }
            // A PATCH key that is present but blank, empty or expands to an empty string does not
            // count as a patch.
            if (patchProperty == null || 
                patchProperty.IsBlank || 
                patchProperty.IsEmpty || 
                string.IsNullOrEmpty(patchProperty.Expand()))
            {
                return false;
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// Determines whether the feature states of the current installation agree with the 
        /// ADDLOCAL and REMOVE installation properties.
        /// </summary>
        /// <param name="properties">The dictionary of properties to be used during installation.</param>
        /// <remarks>If either ADDLOCAL or REMOVE is present, the feature states of the current
        /// installation are queried for comparison with the selection. If the selection 
        /// (take off run) is identical to the current state of things, true is returned,
        /// otherwise false is returned. No comparison is made with the state of features that
        /// are mentioned in neither property, so a complete installation selection, without
        /// either of these properties is considered to be true.</remarks>
        private bool FeatureStatesMatchSelection(IDictionary<string, TokenString> properties)
        {
            Trace.WriteLine("MSIPackage.FeatureStatesMatchSelection");
            TokenString addLocalProperty = null;
            if (properties.ContainsKey("ADDLOCAL"))
            {
                addLocalProperty = properties["ADDLOCAL"];
            }
            TokenString removeProperty = null;
            if (properties.ContainsKey("REMOVE"))
            {
                removeProperty = properties["REMOVE"];
            }
            // With neither property, a full selection is assumed, and nothing is queried.
            if (removeProperty == null && addLocalProperty == null)
            {
                return true;
            }
            if (addLocalProperty != null &&
                !addLocalProperty.IsBlank && 
                !addLocalProperty.IsEmpty && 
                !string.IsNullOrEmpty(addLocalProperty.Expand()))
            {
                // Splits on commas without trimming, so "A, B" queries a feature named " B".
                // Feature names must be listed without spaces.
                string[] features = addLocalProperty.Expand().Split(new char[] {','});
                FeatureState setting;
                foreach (string feature in features)
                {
	                // Queries against this package's product code, so a feature check on a
	                // different installed version in the family sees that version's features only
	                // if they share the code.
	                Utility.TranslateError(API.QueryFeatureState(feature, 
		                                                         PackageProductCode(), 
		                                                         out setting));
                    Trace.WriteLine(string.Format("ADDLOCAL feature = {0}, state = {1}", 
                                                  feature, 
                                                  setting));
	                // An ADDLOCAL feature matches only when it is installed locally; advertised or
	                // absent means a mismatch.
	                if (setting != FeatureState.INSTALLED)
	                {
		                return false;
	                }
                }
            }
            if (removeProperty != null && 
                !removeProperty.IsBlank && 
                !removeProperty.IsEmpty && 
                !string.IsNullOrEmpty(removeProperty.Expand()))
            {
                string[] features = removeProperty.Expand().Split(new char[] {','});
                FeatureState setting;
                foreach (string feature in features)
                {
                    Utility.TranslateError(API.QueryFeatureState(feature, 
                                                                 PackageProductCode(), 
                                                                 out setting));
                    Trace.WriteLine(string.Format("REMOVE feature = {0}, state = {1}", 
                                                  feature, 
                                                  setting));
                    // A REMOVE feature matches when it is absent or when the query returns UNKNOWN, so
                    // a feature unknown to the product does not force a reinstall.
                    if ((setting != FeatureState.UNKNOWN) && (setting != FeatureState.ABSENT))
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Provides the product code for the MSI package.
        /// </summary>
        private System.Guid PackageProductCode()
        {
            return productCodeGuid;
        }

        /// <summary>
        /// Provides the product code for the installed version of this product, if installed.
        /// </summary>
        /// <returns>A null Guid (Guid.Empty) if the package is not currently installed.</returns>
        /// <remarks>If the package version is installed, the product code of the installation is returned.
        /// If a different version of the package is installed, when this package is tracked, 
        /// the product code for that package is returned, otherwise a null Guid is returned.</remarks>
        private System.Guid InstalledProductCode()
        {
            // Returns Guid.Empty when nothing is installed; ConfigureProductEx and
            // ReinstallProduct receive that value as it is.
            ProductInstance installedProduct = InstalledInstance();
            if (installedProduct != null)
            {
                return installedProduct.ProductCode;
            }
            return System.Guid.Empty;
        }

        /// <summary>
        /// Provides the version number of the installed version of this product, if installed.
        /// </summary>
        /// <returns>A null Version object if the package is not currently installed.</returns>
        /// <remarks>If the package version is installed, the version of that installation is returned.
        /// If a different version of the package is installed, when this package is tracked, 
        /// the version number of that package is returned, otherwise a null Version is returned.</remarks>
        private System.Version InstalledVersion()
        {
            ProductInstance installedProduct = InstalledInstance();
            System.Version installedVersion = null;
            if (installedProduct != null && installedProduct.VersionString != null)
            {
                // System.Version throws on a string with fewer than two fields or on non-numeric
                // parts, so a malformed installed version string propagates as an exception.
                installedVersion = new System.Version(installedProduct.VersionString);
            }

            if (installedVersion != null)
            {
                // Remove any build weirdness present in Windows Installer version numbers,
                // which use various compound schemes for the build elements.
                installedVersion = new System.Version(installedVersion.Major,
                                                      installedVersion.Minor,
                                                      installedVersion.Build);
            }
            return installedVersion;
        }

        /// <summary>
        /// Gets information about the package installation on the machine, if present.
        /// </summary>
        /// <returns>A valid ProductInstance object describing the installation of the product 
        /// whose code is known to or calculated for this object, if the package is installed.
        /// Otherwise (including when the package has not identified a product code)
        /// a null reference.</returns>
        private ProductInstance InstalledInstance()
        {
            ProductSpy productSpy = new ProductSpy();
            if (!isPackageTracked && !removeAnyVersion)
            {
                return productSpy.Product(productCodeGuid);
            }
            else
            {
                // For a tracked package only the first related product the enumeration yields is
                // used. If several versions share the upgrade code, which one is chosen depends on
                // the enumeration order.
                foreach (ProductInstance installedProduct in productSpy.Family(upgradeCode))
                {
                    return installedProduct;
                }
                return null;
            }
        }

        /// <summary>
        /// Creates a string of properties comprising Name='Value' pairs split on spaces, 
        /// double-quoting any values that contain spaces or double quote characters.
        /// </summary>
        /// <param name="properties">A dictionary of name-value pairs.</param>
        /// <returns>The concatenated name='value' string.</returns>
        /// <remarks>Windows Installer property strings are whitepspace separated Name=Value 
        /// pairs in double quote delimited value strings, if whitespace or quotes are present
        /// within the value. Property names are fixed by MSI and can be discovered from the 
        /// package author's website or product installation support documentation.</remarks>
        private static string MakePropertyString(IDictionary<string, TokenString> properties)
        {
            Trace.WriteLine("In MSIPackage.MakePropertyString");
            // Do some basic formatting to support quoting etc.
            StringBuilder returnString = new StringBuilder();
            string displayValue;
            foreach (KeyValuePair<string, TokenString> property in properties)
            {
                displayValue = property.Value.Expand();
                // Quotes are doubled before wrapping. Example: the value a"b becomes "a""b", and
                // "C:\My App" becomes "\"C:\My App\"".
                if (displayValue.Contains("\""))
                {
                    // Escape the double quote characters.
                    displayValue = displayValue.Replace("\"", "\"\"");
                }
                if (displayValue.Contains(" ") || displayValue.Contains("\""))
                {
                    displayValue = "\"" + displayValue + "\"";
                }
                // An empty value must become a pair of quotes, or the pair would read as NAME=
                // followed by the next property.
                if (displayValue == "")
                {
                    // To be safe we explicitly declare an empty string.
                    displayValue = "\"\"";
                }

                // Windows Installer property names cannot contain whitespace. They can 
                // however contain various odd combinations of punctuation marks, which
                // may be perfectly normal for certain applications.
                returnString.AppendFormat("{0}={1} ", 
                                          property.Key, 
                                          displayValue);
            }
            Trace.WriteLine("Out MSIPackage.MakePropertyString");
            return returnString.ToString();
        }

        private static string ExtractPropertyValue(PathString MSIPath, string propertyName)
        {
            Trace.WriteLine("In MSIPackage.ExtractPropertyValue");
            Database MSIDatabase = null;
            try
            {
                MSIDatabase = new Database(MSIPath);

                // Open the MSI database
                MSIDatabase.Open(DatabaseOpenMode.READONLY);

                // Property names never contain quotes, so strip any to keep the query intact.
                string safePropertyName = (propertyName ?? "").Replace("'", "");

                // Open a view on the product code property
                string propertyValue = "";
                using (View view = 
                    MSIDatabase.OpenView(string.Format("SELECT Value FROM Property WHERE Property='{0}'", safePropertyName)))
                {
                    view.FetchAll();

                    // Expecting a single row.
                    foreach (string[] row in view)
                    {
                        propertyValue = row[0];
                    }
                }
                return propertyValue;
            }
            catch (MSIException ex)
            {
                // Only MSI errors are rewrapped with the property and file names; other exceptions
                // pass through unchanged.
                throw new MSIException(string.Format(REPORT_CANT_EXTRACT_PROPERTY, propertyName, MSIPath), ex);
            }
            finally
            {
                if (MSIDatabase != null)
                {
                    MSIDatabase.Dispose();
                }
                Trace.WriteLine("Out MSIPackage.ExtractPropertyValue");
            }
        }

        #region Properties

        public ReinstallMode RepairOptions 
        { 
            get 
            {
                return reinstallFlags; 
            }
            internal set 
            {
                reinstallFlags = value; 
            }
        }

        public IDictionary<string, TokenString> InstallationProperties 
        { 
            get 
            {
                return installProperties; 
            }
            // The dictionary is stored by reference, not copied, so later changes by the caller
            // affect the next Install.
            internal set 
            {
                if (value == null)
                {
                    throw new ArgumentNullException("value");
                }
                installProperties = value; 
            }
        }

        public IDictionary<string, TokenString> RemovalProperties  
        { 
            get 
            {
                return removeProperties; 
            }
            internal set 
            {
                if (value == null)
                {
                    throw new ArgumentNullException("value");
                }
                removeProperties = value; 
            }
        }

        public override string ToString()
        {
            StringBuilder builder = new StringBuilder();
            builder.AppendLine(this.GetType().FullName);
            builder.AppendLine("Base: " + base.ToString());
            builder.AppendLine("Product code: " + productCodeGuid.ToString());
            builder.AppendLine("Upgrade code/Package ID: " + upgradeCode.ToString());
            builder.AppendLine("Product version: " + ((productVersion == null) ? "unknown" : productVersion.ToString()));
            builder.AppendLine("Is tracked: " + isPackageTracked.ToString());
            builder.AppendLine("Reinstall flags: " + reinstallFlags.ToString());
            builder.AppendLine("Installation properties:");
            foreach (KeyValuePair<string, TokenString> property in installProperties)
            {
                builder.AppendLine(property.ToString());
            }
            builder.AppendLine("Removal properties:");
            foreach (KeyValuePair<string, TokenString> property in removeProperties)
            {
                builder.AppendLine(property.ToString());
            }
            return builder.ToString().Trim();
        }
        #endregion

        /// <summary>
        /// Cancel goes through the MSIUI instance that was given this method at construction, so it
        /// acts on whichever MSI call is running at the time.
        /// </summary>
        protected override void Cancel()
        {
            MSIUIInstance.CancelMSI();
        }

        internal override PackageUI UI { get { return MSIUIInstance; } }
    }
}
