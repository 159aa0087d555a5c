using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using Garletor.Tools.Chainer.Customisation;
using Garletor.Tools.Common;
using Garletor.Tools.Msi;

namespace Garletor.Tools.Chainer
{
    /// <summary>
    /// Abstract base class to represent something installed on a computer.
    /// </summary>
    internal abstract class InstallerPackage : IDisposable, InstallerPackageInterface
    {
        #region Report messages

        /// <summary>
        /// Guards Dispose so that CleanUp runs at most once, whether reached through Dispose() or
        /// through the finalizer.
        /// </summary>
        protected bool disposed = false;
        protected const string REPORT_INSTALLING_PACKAGE = "Package '{0}' should be installed.";
        protected const string REPORT_REMOVING_PACKAGE = "Package '{0}' should be removed.";
        protected const string REPORT_REPAIRING_PACKAGE = "Package '{0}' should be repaired.";

        // Install: When checking
        protected const string REPORT_ALREADY_INSTALLED = "Package '{0}' is already installed.";
        /// <summary>
        /// Placeholders across these messages: {0} is the package Name, and {1} is the installed
        /// version or the error detail.
        /// </summary>
        protected const string REPORT_HIGHER_VERSION_INSTALLED = "A higher version of package '{0}' is already installed: {1}.";
        protected const string REPORT_HIGHER_VERSION_FEATURES_MISMATCH = "Features of '{0}' could not be added or removed because a higher version is installed: {1}";
        protected const string REPORT_LOWER_VERSION_INSTALLED = "A lower version of package '{0}' is already installed: {1}.";
        protected const string REPORT_PATCH_REINSTALL = "Package '{0}' will be installed and patched.";
        protected const string REPORT_NEW_INSTALL = "Package '{0}' is absent and will be installed.";
        protected const string REPORT_UPGRADE_INSTALL = "Package '{0}' will be installed as an upgrade.";
        protected const string REPORT_FEATURE_CHANGE = "Package '{0}' will be reinstalled to add and remove features.";
        protected const string REPORT_NOT_PRESENT = "Package '{0}' is not installed.";

        // Remove: When checking
        protected const string REPORT_NORMAL_REMOVAL = "Package '{0}' will be removed.";
        protected const string REPORT_MISSING_PACKAGE_REGISTRATION = "Package '{0}' should have been registered.";
        protected const string REPORT_RETAINING_REGISTERED_PACKAGE = "Package '{0}' will not be uninstalled because of other registrations.";
        protected const string REPORT_REMOVING_UNREGISTERED_PACKAGE = "Package '{0}' is missing expected registrations and will be removed.";
        protected const string REPORT_MISSING_REGISTERED_PACKAGE = "Package '{0}' is registered for this suite but not installed on the system.";
        protected const string REPORT_NO_REGISTRATIONS_SO_REMOVE = "Package '{0}' has no other registrations and will be removed and deregistered.";
        protected const string REPORT_PACKAGE_IN_USE = "Package '{0}' is registered in other suites and will not be removed.";
        protected const string REPORT_PACKAGE_IN_PHANTOM_USE = "Package '{0}' was installed by a non-tracking application and will not be removed.";

        // Install: After complete
        protected const string REPORT_SUCCESSFUL_INSTALLATION = "Package '{0}' was successfully installed.";
        protected const string REPORT_SUCCESSFUL_INSTALLATION_REBOOT = "Package '{0}' was successfully installed. System reboot is required.";
        protected const string REPORT_SUCCESSFUL_REMOVAL = "Package '{0}' was successfully removed.";
        protected const string REPORT_SUCCESSFUL_REMOVAL_REBOOT = "Package '{0}' was successfully removed. System reboot is required.";
        protected const string REPORT_SUCCESSFUL_REPAIR = "Package '{0}' was successfully repaired.";
        protected const string REPORT_SUCCESSFUL_REPAIR_REBOOT = "Package '{0}' was successfully repaired. System reboot is required.";

        protected const string REPORT_INSTALL_ERROR = "Package '{0}' could not be installed. {1}";
        protected const string REPORT_REMOVE_ERROR = "Package '{0}' could not be removed. {1}";
        protected const string REPORT_REPAIR_ERROR = "Package '{0}' could not be repaired. {1}";

        #endregion

        /// <summary>
        /// Location of package installer file as read from the suite file.
        /// </summary>
        private readonly TokenString packagePath;

        /// <summary>
        /// Construct using arguments read from suite file.
        /// </summary>
        /// <param name="name">Name of package as used in catalogue. </param>
        /// <param name="pathToPackage">Location of package installer file, relative to suite. </param>
        protected InstallerPackage(string name, TokenString pathToPackage)
        {
            // Checks run in this order so that a null argument throws ArgumentNullException before
            // any member is dereferenced by the blank checks.
            Trace.WriteLine("InstallerPackage.InstallerPackage");
            if (name == null)
            {
                throw new ArgumentNullException("name");
            }
            if (pathToPackage == null)
            {
                throw new ArgumentNullException("pathToPackage");
            }
            // A name made only of whitespace counts as blank and is rejected the same way as an
            // empty one.
            if (name.Trim() == "")
            {
                throw new ArgumentException(REPORT_NO_NAME, "name");
            }
            if (pathToPackage.IsEmpty)
            {
                throw new ArgumentException(REPORT_NO_PACKAGE_PATH, "pathToPackage");
            }

            this.Name = name;
            this.packagePath = pathToPackage;
        }

        #region Report messages

        private const string REPORT_NO_NAME = "Package name cannot be blank.";
        private const string REPORT_NO_PACKAGE_PATH = "Package path cannot be blank.";

        #endregion

        #region IDisposable implementation

        /// <summary>
        /// An InstallerPackage may contain managed resources that should be disposed along with the
        /// InstallerPackage.
        /// </summary>
        public void Dispose()
        {
            // Passing true lets CleanUp release managed objects as well. Suppressing finalization
            // afterwards stops the finalizer from running CleanUp a second time.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Allow derived classes to do their own clean-up without disturbing the clean-up in this class.
        /// </summary>
        protected virtual void CleanUp(bool cleanUpManaged)
        {
            // Do nothing here.
        }


        /// <summary>
        /// Implement Dispose idiom, from MSDN.
        /// </summary>
        protected virtual void Dispose(bool cleanUpManaged)
        {
            if (!disposed)
            {
                CleanUp(cleanUpManaged);
                disposed = true;
            }
        }

        ~InstallerPackage()
        {
            // This is the finalizer path, so only unmanaged clean-up is allowed here.
            Dispose(false);
        }

        #endregion

        #region IPackage interface abstract methods and properties

        public abstract bool? IsInstalled();

        /// <summary>
        /// The actual path to which the package would be installed.
        /// </summary>
        public abstract PathString InstallPath { get;}

        #endregion

        #region Hooks for user interface behaviors

        /// <summary>
        /// Perform an installation operation
        /// </summary>
        internal abstract void Install();

        /// <summary>
        /// Perform a removal operation
        /// </summary>
        internal abstract void Remove();

        /// <summary>
        /// Perform a repair operation
        /// </summary>
        internal abstract void Repair();

        /// <summary>
        /// UI control associated with this object, useful during installation.
        /// </summary>
        internal abstract PackageUI UI { get;}

        /// <summary>
        /// Attempt to cancel the current operation - not all operations can be cancelled =\
        /// </summary>
        protected abstract void Cancel();

        #endregion

        /// <summary>
        /// Title or name of the package, used in the GUI.
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// Record of operationan result.
        /// </summary>
        protected TaskResult opResult = new TaskResult(TaskResultTypes.Unknown, false);

        /// <summary>
        /// Explicit path to package file, not token string.
        /// </summary>
        public PathString ExpandedPackageSourcePath
        {
            // Tokens are expanded on every read, so the value follows the current token values
            // rather than those at construction. A relative path such as pkg\a.msi becomes
            // SuitesDirectory\pkg\a.msi.
            get
            {
                PathString p = new PathString(this.packagePath.Expand());
                if (!p.IsAbsolute)
                {
                    p = p.Resolve(new FileSpy().SpecialFolderPath(FileSpy.SpecialFolder.SuitesDirectory));
                }
                return p;
            }
        }


        protected ICollection<TokenString> otherFiles = new List<TokenString>();

        /// <summary>
        /// Files that may be needed to install this package that aren't obvious in the suite's
        /// Files table. Allow full paths or those relative to the suites' folder, but encode
        /// them as token strings.
        /// </summary>
        public IEnumerable<TokenString> AdditionalFiles
        {
            // Returns the underlying collection rather than a snapshot, so calling AddFile while a
            // caller is enumerating it will break that enumeration.
            get { return this.otherFiles; }
        }

        /// <summary>
        /// Details of result of an install or repair operation.
        /// </summary>
        internal TaskResult Result
        {
            get { return opResult; }
        }

        /// <summary>
        /// Add additional supporting files to this install package.
        /// </summary>
        /// <param name="filePath">File path to the supporting file to include with this package.</param>
        internal void AddFile(TokenString filePath)
        {
            // Neither null nor duplicate paths are checked here.
            this.otherFiles.Add(filePath);
        }

        #region Tracing and diagnostics

        /// <summary>
        /// For debugging and diagnostics only.
        /// </summary>
        public override string ToString()
        {
            StringBuilder s = new StringBuilder();
            s.AppendFormat("{0}: Name = {1}, Path = {2}\r\n", this.GetType().FullName, this.Name,
               this.packagePath);
            if (otherFiles.Count > 0)
            {
                s.AppendLine("Extra files:");
                foreach (TokenString f in this.otherFiles)
                {
                    s.AppendLine("" + f);
                }
            }
            s.AppendLine("Result: " + this.opResult);
            // Trim drops the final line break left by AppendLine.
            return s.ToString().Trim();
        }


        /// <summary>
        /// Operation "Install" with package "Foo" gives Install-Foo-&lt;timestamp&gt;.log. The "s"
        /// timestamp contains ':', which is not allowed in file names, so the whole name goes
        /// through StripBadFileNameChars. The timestamp is only to the second, so two logs for the
        /// same operation and package within one second get the same name.
        /// </summary>
        protected PathString MakeLogFileName(string operationName)
        {
            return new PathString(PathString.StripBadFileNameChars(String.Format("{0}-{1}-{2}.log", operationName, Name, DateTime.Now.ToString("s"))));
        }

        #endregion
    }
}
