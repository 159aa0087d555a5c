/*
 * An immutable path value split into a volume, a rooted flag, the element names and a
 * trailing-separator flag. The public constructor parses text, and the private one lets each
 * operation build a new value from these parts without reparsing. Joining, parent, normal form and
 * resolve all return new instances. Equality and hashing both work on the normal form, and
 * ToString puts the parts back together with the running system's separator.
 */
using System;
using System.IO;
using System.Linq;

namespace Garletor.Tools.Common
{
    /// <summary>
    /// A file system path as a value. Suites and code write Windows paths, so a backslash and a
    /// slash both separate; ToString gives the running system's form. A path that ends with a
    /// separator has no file name.
    /// </summary>
    public class PathString : IEquatable<PathString>
    {
        private static readonly char[] Separators = { '\\', '/' };
        private static readonly char[] BadPathChars = "\"<>|".ToCharArray();
        private static readonly char[] BadFileNameChars = "\\/:*?\"<>|".ToCharArray();
        /// <summary>
        /// Element names compare case-blind where the backslash is the native separator, and
        /// exactly elsewhere.
        /// </summary>
        private static readonly StringComparison Comparison =
            Path.DirectorySeparatorChar == '\\' ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

        /// <summary>
        /// "C:", "\\server\share" or empty.
        /// </summary>
        private readonly string volume;
        /// <summary>
        /// Whether the text after the volume began with a separator.
        /// </summary>
        private readonly bool rooted;
        /// <summary>
        /// The elements with empty ones removed, so "a//b" holds just a and b.
        /// </summary>
        private readonly string[] names;
        private readonly bool endsWithSeparator;

        /// <summary>Reads a path; double quotes around it, as on a command line, are dropped.</summary>
        public PathString(string path)
        {
            if (path == null)
            {
                throw new ArgumentNullException(nameof(path));
            }
            // Surrounding whitespace is trimmed before a quote pair is removed, so " "C:\x" "
            // parses as C:\x.
            path = Unquote(path.Trim());
            volume = "";
            // "C:\Temp\a.txt" gives volume "C:", rooted true and names Temp, a.txt; "C:a.txt"
            // keeps rooted false.
            if (path.Length >= 2 && char.IsLetter(path[0]) && path[1] == ':')
            {
                volume = path.Substring(0, 2);
                path = path.Substring(2);
            }
            else if (path.Length > 2 && Separators.Contains(path[0]) && Separators.Contains(path[1]))
            {
                // A UNC path: \\server\share is its volume, and it is always absolute.
                string[] share = path.Substring(2).Split(Separators, 3);
                // "\\srv\share\dir\f" splits into srv, share, "dir\f", giving volume "\\srv\share"
                // and rest "\dir\f"; "\\srv" alone gives volume "\\srv" and an empty rest.
                volume = @"\\" + string.Join(@"\", share.Take(2));
                path = share.Length > 2 ? @"\" + share[2] : "";
            }
            rooted = path.Length > 0 && Separators.Contains(path[0]);
            endsWithSeparator = path.Length > 0 && Separators.Contains(path[path.Length - 1]);
            names = path.Split(Separators, StringSplitOptions.RemoveEmptyEntries);
        }

        private PathString(string volume, bool rooted, string[] names, bool endsWithSeparator)
        {
            this.volume = volume;
            this.rooted = rooted;
            this.names = names;
            this.endsWithSeparator = endsWithSeparator;
        }

        public bool HasVolume => volume != "";

        public PathString Volume => new PathString(volume, false, new string[0], false);

        public bool HasFileName => names.Length > 0 && !endsWithSeparator;

        /// <summary>
        /// Empty when the path ends with a separator or has no names.
        /// </summary>
        public PathString FileName => new PathString("", false, HasFileName ? new[] { names.Last() } : new string[0], false);

        /// <summary>
        /// "a.txt" has no directory; "dir\a.txt" and "\a.txt" have one.
        /// </summary>
        public bool HasDirectory => rooted || names.Length > (HasFileName ? 1 : 0);

        /// <summary>The directories without the volume and the file name.</summary>
        public PathString Directories => new PathString("", rooted, DirectoryNames, true);

        /// <summary>
        /// "\a" counts as absolute without a drive, while "C:a" does not.
        /// </summary>
        public bool IsAbsolute => rooted || volume.StartsWith(@"\\");

        /// <summary>
        /// True for "\", "C:\" and a bare UNC volume.
        /// </summary>
        public bool IsRootDirectory => IsAbsolute && names.Length == 0;

        /// <summary>The file name without its extension.</summary>
        public string BaseName => HasFileName ? Path.GetFileNameWithoutExtension(names.Last()) : "";

        /// <summary>The file name's extension, without the dot.</summary>
        public string Extension => HasFileName ? Path.GetExtension(names.Last()).TrimStart('.') : "";

        /// <summary>
        /// At least one element is required. "a\b" with "txt" gives "a\b.txt", and the result never
        /// ends with a separator.
        /// </summary>
        public PathString AddExtension(string extension)
        {
            string[] result = (string[])names.Clone();
            result[result.Length - 1] += "." + extension;
            return new PathString(volume, rooted, result, false);
        }

        /// <summary>The folder that holds this path's last element.</summary>
        public PathString Parent()
        {
            // "C:\a\b\" gives "C:\a"; a path with no names gives just its volume and root.
            return new PathString(volume, rooted, names.Take(names.Length - 1).ToArray(), false);
        }

        /// <summary>This path joined onto another; an absolute path stays as it is.</summary>
        public PathString Add(PathString path)
        {
            // An absolute argument replaces this path, keeping this volume only when it has none:
            // "D:\x" joined with "\y" gives "D:\y".
            if (path.IsAbsolute)
            {
                return new PathString(path.HasVolume ? path.volume : volume, path.rooted, path.names, path.endsWithSeparator);
            }
            // A relative argument's names are appended, and it keeps the volume of whichever side
            // has one. The trailing separator comes from the argument unless that is empty.
            return new PathString(path.HasVolume ? path.volume : volume, rooted, names.Concat(path.names).ToArray(),
                path.names.Length > 0 ? path.endsWithSeparator : endsWithSeparator);
        }

        public static PathString operator /(PathString path, PathString relative)
        {
            return path.Add(relative);
        }

        /// <summary>The path with "." and ".." taken out.</summary>
        public PathString NormalForm()
        {
            // A ".." removes the name before it. With nothing to remove it is dropped on an
            // absolute path ("\..\a" gives "\a") and kept on a relative one, so "a\..\..\b" gives
            // "..\b".
            var result = new System.Collections.Generic.List<string>();
            foreach (string name in names)
            {
                if (name == "..")
                {
                    if (result.Count > 0 && result.Last() != "..")
                    {
                        result.RemoveAt(result.Count - 1);
                    }
                    else if (!IsAbsolute)
                    {
                        result.Add(name);
                    }
                }
                else if (name != ".")
                {
                    result.Add(name);
                }
            }
            return new PathString(volume, rooted, result.ToArray(), endsWithSeparator);
        }

        /// <summary>The absolute path, taking a relative one from the current folder.</summary>
        public PathString Resolve()
        {
            return Resolve(new PathString(Environment.CurrentDirectory));
        }

        /// <summary>The absolute path, taking a relative one from the given folder.</summary>
        public PathString Resolve(PathString folder)
        {
            // A relative path joined onto the folder, then normalised: "..\x" against "C:\a\b"
            // gives "C:\a\x".
            return (IsAbsolute ? this : folder / this).NormalForm();
        }

        public static bool IsValid(string path)
        {
            if (path == null)
            {
                return false;
            }
            path = Unquote(path.Trim());
            // Only emptiness, the characters " < > | and control characters are checked, after the
            // same trimming and unquoting as the constructor.
            return path != "" && path.IndexOfAny(BadPathChars) == -1 && !path.Any(char.IsControl);
        }

        public static string StripBadFileNameChars(string fileName)
        {
            // Removes separators, colons, wildcards, quotes, angle brackets, pipes and control
            // characters, keeping the rest in order.
            return new string(fileName.Where(c => Array.IndexOf(BadFileNameChars, c) == -1 && !char.IsControl(c)).ToArray());
        }

        public override string ToString()
        {
            string separator = Path.DirectorySeparatorChar.ToString();
            // A separator follows the volume when the path is rooted, or absolute with names. A
            // trailing one is added only when there are names, so "C:\" and "\\srv\share\dir\"
            // both print without a doubled separator.
            return volume.Replace(@"\", separator) + (rooted || IsAbsolute && names.Length > 0 ? separator : "") + string.Join(separator, names) +
                (endsWithSeparator && names.Length > 0 ? separator : "");
        }

        public static explicit operator string(PathString path)
        {
            return path?.ToString();
        }

        public bool Equals(PathString other)
        {
            if (ReferenceEquals(other, null))
            {
                return false;
            }
            // Both sides are normalised first. The volume compares case-blind and the names by the
            // platform rule, and the trailing separator is ignored, so "a\b\" equals "a\b".
            PathString a = NormalForm(), b = other.NormalForm();
            return string.Equals(a.volume, b.volume, StringComparison.OrdinalIgnoreCase) && a.IsAbsolute == b.IsAbsolute &&
                a.names.Length == b.names.Length && a.names.Zip(b.names, (x, y) => string.Equals(x, y, Comparison)).All(same => same);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as PathString);
        }

        public override int GetHashCode()
        {
            // Uppercasing the normal form makes paths that differ only in letter case hash alike.
            return NormalForm().ToString().ToUpperInvariant().GetHashCode();
        }

        public static bool operator ==(PathString a, PathString b)
        {
            // Two nulls are equal; a null and a non-null never are.
            return ReferenceEquals(a, null) ? ReferenceEquals(b, null) : a.Equals(b);
        }

        public static bool operator !=(PathString a, PathString b)
        {
            return !(a == b);
        }

        private string[] DirectoryNames => HasFileName ? names.Take(names.Length - 1).ToArray() : names;

        private static string Unquote(string path)
        {
            // Only a quote at both ends is removed; "\"a" stays as it is.
            return path.Length >= 2 && path[0] == '"' && path[path.Length - 1] == '"' ? path.Substring(1, path.Length - 2) : path;
        }
    }
}
