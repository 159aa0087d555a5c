using System;
using System.ComponentModel;
using System.Text;

namespace Garletor.Tools.Msi
{
    /// <summary>A Windows Installer call that fills a string buffer of the given length.</summary>
    internal delegate int StringBuilderCall(StringBuilder buffer, ref int length);

    public static class Utility
    {
        private const int ERROR_SUCCESS = 0;
        private const int ERROR_MORE_DATA = 234;

        /// <summary>Throws an MSIException carrying the system's text for a failing code.</summary>
        public static void TranslateError(int errorCode)
        {
            if (errorCode != ERROR_SUCCESS)
            {
                throw new MSIException(new Win32Exception(errorCode).Message);
            }
        }

        /// <summary>
        /// Makes the call, with a larger buffer while it asks for one, and gives its result code;
        /// the value is null when the call fails.
        /// </summary>
        internal static int ReadString(StringBuilderCall call, out string value)
        {
            int length = 64;
            int result;
            StringBuilder buffer;
            do
            {
                buffer = new StringBuilder(++length);
                result = call(buffer, ref length);
            } while (result == ERROR_MORE_DATA);
            value = result == ERROR_SUCCESS ? buffer.ToString() : null;
            return result;
        }

        /// <summary>As ReadString, throwing an MSIException when the call fails.</summary>
        internal static string ReadString(StringBuilderCall call)
        {
            TranslateError(ReadString(call, out string value));
            return value;
        }
    }

    public class MSIException : Exception
    {
        public MSIException(string message) : base(message)
        {
        }

        public MSIException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}
