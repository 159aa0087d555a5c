using System;

namespace Garletor.Tools.Common
{
    /// <summary>Where the Chainer's folders are.</summary>
    public class FileSpy
    {
        public enum SpecialFolder
        {
            /// <summary>The user's (roaming) application data.</summary>
            ApplicationDataRoaming,
            /// <summary>The folder of the suite file being run.</summary>
            SuitesDirectory,
        }

        /// <summary>The folder of the suite file, set at start.</summary>
        public static PathString SuiteFolder { get; set; }

        /// <summary>The folder of the logs, set at start.</summary>
        public static PathString LogFolder { get; set; }

        public PathString SpecialFolderPath(SpecialFolder folder)
        {
            return folder == SpecialFolder.SuitesDirectory
                ? SuiteFolder
                : SpecialFolderPath(Environment.SpecialFolder.ApplicationData);
        }

        public PathString SpecialFolderPath(Environment.SpecialFolder folder)
        {
            return new PathString(Environment.GetFolderPath(folder));
        }
    }
}
