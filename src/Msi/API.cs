/*
 * Wraps the msi.dll client functions behind static methods that take GUIDs and enums. Each GUID is
 * turned into the braced upper-case text Windows Installer expects before the native call. Native
 * query functions that return a state rather than an error code get wrappers that set an out value
 * and report ERROR_SUCCESS, so every public wrapper returns an int code. String results go through
 * Utility.ReadString, which retries with a larger buffer. The record and handle functions stay
 * internal and are called by MSIRecord and MSIHandle.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Garletor.Tools.Msi
{
    /// <summary>
    /// Declarations of the Windows Installer client API (msi.dll) and of the values it takes.
    /// CharSet.Auto binds the wide entry points on Windows and the narrow ones elsewhere. Product
    /// codes are passed as GUIDs and formatted the way Windows Installer writes them.
    /// </summary>
    public static class API
    {
        /// <summary>
        /// The library name shared by every DllImport in this class.
        /// </summary>
        private const string MSI = "msi.dll";

        /// <summary>Default install level for MsiConfigureProductEx.</summary>
        public const int INSTALLLEVEL_DEFAULT = 0;

        /// <summary>
        /// Returned by the query and UI wrappers whose native calls give no error code, and
        /// compared in EnumRelatedProducts.
        /// </summary>
        private const int ERROR_SUCCESS = 0;

        /// <summary>Callback that receives each message of an installation, as a record.</summary>
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        public delegate int InstallUIRecordHandler(IntPtr context, uint messageType, IntPtr recordHandle);

        /// <summary>INSTALLLOGMODE: the kinds of message written to an installer log.</summary>
        [Flags]
        public enum LogMode
        {
            None = 0,
            /// <summary>
            /// Members combine with |; for example fatalExit | error | nonFatalWarnings is 0x0007.
            /// </summary>
            fatalExit = 0x0001,             // FATALEXIT
            error = 0x0002,                 // ERROR
            nonFatalWarnings = 0x0004,      // WARNING
            userRequests = 0x0008,          // USER
            status = 0x0010,                // INFO
            filesInUse = 0x0020,            // FILESINUSE
            outOfDisk = 0x0080,             // OUTOFDISKSPACE
            actionStart = 0x0100,           // ACTIONSTART
            actionData = 0x0200,            // ACTIONDATA
            propertyDump = 0x0400,          // PROPERTYDUMP
            commonData = 0x0800,            // COMMONDATA
            verbose = 0x1000,               // VERBOSE
            moreDebuggingInfo = 0x2000,     // EXTRADEBUG
            /// <summary>
            /// Sets every bit from 0x0001 to 0x2000, so it also covers bit 0x0040, which no member
            /// here names.
            /// </summary>
            wholeLog = 0x3FFF,              // every message kind
            /// <summary>Not a mode of its own: EnableLog turns it into LogAttributes.FlushEachLine.</summary>
            flushLines = 0x40000000,
        }

        /// <summary>INSTALLLOGATTRIBUTES.</summary>
        [Flags]
        public enum LogAttributes
        {
            None = 0,
            Append = 1,
            /// <summary>
            /// Combines with Append; Append | FlushEachLine is 3.
            /// </summary>
            FlushEachLine = 2,
        }

        /// <summary>REINSTALLMODE flags.</summary>
        [Flags]
        public enum ReinstallMode
        {
            /// <summary>
            /// Flags combine; for example FILEMISSING | FILEOLDERVERSION | USERDATA is 0x0106.
            /// </summary>
            REPAIR = 0x0001,
            FILEMISSING = 0x0002,
            FILEOLDERVERSION = 0x0004,
            FILEEQUALVERSION = 0x0008,
            FILEEXACT = 0x0010,
            FILEVERIFY = 0x0020,
            FILEREPLACE = 0x0040,
            MACHINEDATA = 0x0080,
            USERDATA = 0x0100,
            SHORTCUT = 0x0200,
            PACKAGE = 0x0400,
        }

        /// <summary>INSTALLUILEVEL.</summary>
        [Flags]
        public enum InstallUILevel
        {
            /// <summary>
            /// Values 0 to 5 are levels, and 0x20 and up are modifier bits OR'd onto one of them;
            /// for example Basic | ProgressOnly is 0x43.
            /// </summary>
            NoChange = 0,
            Default = 1,
            None = 2,
            Basic = 3,
            Reduced = 4,
            Full = 5,
            HideCancel = 0x20,
            ProgressOnly = 0x40,
            EndDialog = 0x80,
            ResolveSource = 0x100,
        }

        /// <summary>INSTALLSTATE of a feature.</summary>
        public enum FeatureState
        {
            UNKNOWN = -1,
            ADVERTISED = 1,
            ABSENT = 2,
            INSTALLED = 3,
            SOURCE = 4,
        }

        /// <summary>INSTALLSTATE of a product.</summary>
        public enum ProductState
        {
            /// <summary>
            /// Negative values mean no usable state. QueryProductState still returns ERROR_SUCCESS
            /// with them, so callers must check the state itself.
            /// </summary>
            STATE_INVALIDARG = -2,
            STATE_UNKNOWN = -1,
            STATE_ADVERTISED = 1,
            STATE_ABSENT = 2,
            /// <summary>
            /// For a product query, 5 means the product is installed.
            /// </summary>
            STATE_DEFAULT = 5,
        }

        /// <summary>INSTALLSTATE requested of MsiConfigureProductEx.</summary>
        public enum ConfigureState
        {
            INSTALLSTATE_ABSENT = 2,
            INSTALLSTATE_LOCAL = 3,
            INSTALLSTATE_DEFAULT = 5,
        }

        /// <summary>MSIDBOPEN_* persistence modes of MsiOpenDatabase.</summary>
        public enum DatabaseOpenMode
        {
            /// <summary>
            /// MsiOpenDatabase takes its persist argument as an IntPtr, so this value has to be
            /// converted before it is passed.
            /// </summary>
            READONLY = 0,
        }

        #region Products

        /// <summary>
        /// The path and command line go through unchanged; the result is a Windows error code, 0 on
        /// success.
        /// </summary>
        public static int InstallProduct(string packagePath, string commandLine)
        {
            return MsiInstallProduct(packagePath, commandLine);
        }

        public static int ConfigureProductEx(Guid productCode, int installLevel, ConfigureState state, string commandLine)
        {
            return MsiConfigureProductEx(Code(productCode), installLevel, state, commandLine);
        }

        public static int ReinstallProduct(Guid productCode, ReinstallMode mode)
        {
            return MsiReinstallProduct(Code(productCode), mode);
        }

        public static int QueryProductState(Guid productCode, out ProductState state)
        {
            // MsiQueryProductState returns the state itself, so there is no failure code to pass
            // on.
            state = MsiQueryProductState(Code(productCode));
            return ERROR_SUCCESS;
        }

        public static int QueryFeatureState(string feature, Guid productCode, out FeatureState state)
        {
            // The native argument order is product then feature, the reverse of this wrapper's
            // parameters.
            state = MsiQueryFeatureState(Code(productCode), feature);
            return ERROR_SUCCESS;
        }

        public static int GetProductInfo(Guid productCode, string property, out string value)
        {
            // ReadString starts with a 65-character buffer. On ERROR_MORE_DATA the call writes the
            // needed length into length, and the next pass adds one for the terminator: a
            // 100-character value fails once, then succeeds with 101.
            return Utility.ReadString((StringBuilder buffer, ref int length) =>
                MsiGetProductInfo(Code(productCode), property, buffer, ref length), out value);
        }

        /// <summary>
        /// The products installed under an upgrade code, as product codes; Windows Installer's
        /// enumeration, one index at a time.
        /// </summary>
        public static int EnumRelatedProducts(Guid upgradeCode, int index, out Guid productCode)
        {
            // 39 characters: 38 for a braced GUID plus the terminating null.
            StringBuilder buffer = new StringBuilder(39);
            // The reserved argument must be 0. Indexes count up from 0, and an index past the last
            // product returns a non-zero code, which ends the enumeration.
            int result = MsiEnumRelatedProducts(Code(upgradeCode), 0, index, buffer);
            // On any failure the code is Guid.Empty, so callers must test the result, not the
            // GUID.
            productCode = result == ERROR_SUCCESS ? new Guid(buffer.ToString()) : Guid.Empty;
            return result;
        }

        #endregion

        #region User interface and logging

        /// <summary>A null path ends the log that an earlier call began.</summary>
        public static int EnableLog(LogMode mode, string path, LogAttributes attributes)
        {
            if ((mode & LogMode.flushLines) != 0)
            {
                // The flag is moved into the attributes. For example, verbose | flushLines with
                // Append becomes mode 0x1000 and attributes 3.
                mode &= ~LogMode.flushLines;
                attributes |= LogAttributes.FlushEachLine;
            }
            return MsiEnableLog(mode, path, attributes);
        }

        /// <summary>
        /// Sets the internal UI level (NoChange keeps it) and the owner window (IntPtr.Zero keeps
        /// it), giving back the previous level and owner.
        /// </summary>
        public static int SetInternalUI(InstallUILevel level, IntPtr window, ref InstallUILevel previousLevel, ref IntPtr previousWindow)
        {
            // Copied because MsiSetInternalUI overwrites its ref argument with the previous owner
            // window.
            IntPtr owner = window;
            // The native function returns the previous level rather than an error code.
            previousLevel = MsiSetInternalUI(level, ref owner);
            if (window == IntPtr.Zero)
            {
                // Windows Installer cannot read the owner without setting it, so it is put back.
                IntPtr restore = owner;
                // NoChange keeps the level set by the first call, so this call only puts the old
                // owner back.
                MsiSetInternalUI(InstallUILevel.NoChange, ref restore);
            }
            // In both branches, owner now holds the window that was the owner before this call.
            previousWindow = owner;
            return ERROR_SUCCESS;
        }

        /// <summary>
        /// The caller must keep the handler delegate referenced while it is registered, because
        /// msi.dll holds only a function pointer to it.
        /// </summary>
        public static int SetExternalUIRecord(InstallUIRecordHandler handler, uint messageFilter, IntPtr context, out InstallUIRecordHandler previousHandler)
        {
            return MsiSetExternalUIRecord(handler, messageFilter, context, out previousHandler);
        }

        #endregion

        private static string Code(Guid guid)
        {
            // The "B" format gives 38 characters in braces with hyphens; upper-casing turns every
            // hex letter, such as a into A, into the form Windows Installer writes.
            return guid.ToString("B").ToUpperInvariant();
        }

        #region msi.dll

        [DllImport(MSI, CharSet = CharSet.Auto)]
        private static extern int MsiInstallProduct(string packagePath, string commandLine);

        [DllImport(MSI, CharSet = CharSet.Auto)]
        private static extern int MsiConfigureProductEx(string product, int installLevel, ConfigureState state, string commandLine);

        [DllImport(MSI, CharSet = CharSet.Auto)]
        private static extern int MsiReinstallProduct(string product, ReinstallMode mode);

        /// <summary>
        /// The INSTALLSTATE return value is marshalled straight into the enum.
        /// </summary>
        [DllImport(MSI, CharSet = CharSet.Auto)]
        private static extern ProductState MsiQueryProductState(string product);

        [DllImport(MSI, CharSet = CharSet.Auto)]
        private static extern FeatureState MsiQueryFeatureState(string product, string feature);

        [DllImport(MSI, CharSet = CharSet.Auto)]
        private static extern int MsiGetProductInfo(string product, string property, StringBuilder value, ref int length);

        [DllImport(MSI, CharSet = CharSet.Auto)]
        private static extern int MsiEnumRelatedProducts(string upgradeCode, int reserved, int index, StringBuilder productCode);

        [DllImport(MSI, CharSet = CharSet.Auto)]
        private static extern int MsiEnableLog(LogMode mode, string logFile, LogAttributes attributes);

        [DllImport(MSI, CharSet = CharSet.Auto)]
        private static extern InstallUILevel MsiSetInternalUI(InstallUILevel level, ref IntPtr window);

        [DllImport(MSI, CharSet = CharSet.Auto)]
        private static extern int MsiSetExternalUIRecord(InstallUIRecordHandler handler, uint messageFilter, IntPtr context, out InstallUIRecordHandler previousHandler);

        [DllImport(MSI, CharSet = CharSet.Auto)]
        internal static extern int MsiOpenDatabase(string path, IntPtr persist, out IntPtr database);

        [DllImport(MSI, CharSet = CharSet.Auto)]
        internal static extern int MsiDatabaseOpenView(IntPtr database, string query, out IntPtr view);

        [DllImport(MSI, CharSet = CharSet.Auto)]
        internal static extern int MsiViewExecute(IntPtr view, IntPtr record);

        [DllImport(MSI, CharSet = CharSet.Auto)]
        internal static extern int MsiViewFetch(IntPtr view, out IntPtr record);

        [DllImport(MSI, CharSet = CharSet.Auto)]
        internal static extern int MsiRecordGetFieldCount(IntPtr record);

        /// <summary>
        /// Native field numbers start at 1, which is why MSIRecord's indexer adds 1.
        /// </summary>
        [DllImport(MSI, CharSet = CharSet.Auto)]
        internal static extern int MsiRecordGetString(IntPtr record, int field, StringBuilder value, ref int length);

        /// <summary>
        /// A zero install handle formats the record without an installer session, as
        /// MSIRecord.Format does.
        /// </summary>
        [DllImport(MSI, CharSet = CharSet.Auto)]
        internal static extern int MsiFormatRecord(IntPtr install, IntPtr record, StringBuilder value, ref int length);

        /// <summary>
        /// MSIHandle calls this only for handles it owns, and only once, since Dispose then clears
        /// the handle.
        /// </summary>
        [DllImport(MSI, CharSet = CharSet.Auto)]
        internal static extern int MsiCloseHandle(IntPtr handle);

        #endregion
    }
}
