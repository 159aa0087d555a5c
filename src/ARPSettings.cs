/*
 * Collects the values for one suite's entry under the Windows uninstall registry key. Only the
 * suite ID is fixed, at construction. Every other field starts at its default and is filled in
 * afterwards. ToString renders the values as a multi-line block for tracing.
 */
namespace Garletor.Tools.Chainer
{
    using Garletor.Tools.Common;
    using System;
    using System.Text;

    class ARPSettings
    {
        /// <summary>
        /// This path names no hive, so it is relative to whichever registry root a caller opens it
        /// under.
        /// </summary>
        internal const string UNINSTALL_KEY_PATH = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

        /// <summary>
        /// Readonly, so the constructor is the only place it is set.
        /// </summary>
        internal readonly string ID;
        internal int IconIndex;
        internal TokenString IconPath;
        internal TokenString SourcePath;
        internal TokenString ReadMePath;
        internal TokenString UninstallCommand;
        internal TokenString SilentUninstallCommand;
        internal TokenString ModifyPath;
        internal TokenString RepairPath;
        internal string Name;
        internal string Comments;
        internal Uri UpdatesLink;
        internal string Contact;
        internal Uri HelpLink;
        internal string HelpTelephone;
        internal string Publisher;
        internal uint LanguageLCID;
        internal Uri AboutLink;
        internal Version Version;
        internal bool AllowModify;
        internal bool AllowRepair;
        internal bool UninstallChange;
        internal PathString SuiteFilePath;

        /// <summary>
        /// Leaves every other field at its default: null for references, 0 for numbers and false
        /// for flags.
        /// </summary>
        internal ARPSettings(string suiteID)
        {
            this.ID = suiteID;
        }

        public override string ToString()
        {
            StringBuilder s = new StringBuilder();
            s.AppendLine($"{GetType().FullName}:");
            s.AppendLine($"ID: {ID}");
            s.AppendFormat("IconIndex: {0}), IconPath: {1}\r\n", IconIndex, IconPath);
            // Null paths print as "none" rather than as an empty string.
            s.AppendLine($"Package source path: {(SourcePath != null ? SourcePath.ToString() : "none")}");
            s.AppendLine($"ReadMe path: {(ReadMePath != null ? ReadMePath.ToString() : "none")}");
            s.AppendFormat("Name: {0}, Comments: {1}\r\n", Name, Comments);
            s.AppendFormat("Updates: {0}, Contact {1}\r\n", UpdatesLink, Contact);
            s.AppendFormat("HelpLink: {0}, HelpTelephone: {1}, Publisher: {2}\r\n", HelpLink, HelpTelephone, Publisher);
            s.AppendFormat("Language: {0}, AboutLink: {1}, Version: {2}\r\n", LanguageLCID, AboutLink, Version);
            s.AppendFormat("Allow Modify: {0}, Allow Repair: {1}, Suite path {2}\r\n", AllowModify, AllowRepair, SuiteFilePath);
            // Trim drops the line break left after the last appended line.
            return s.ToString().Trim();
        }
    }
}
