using System;
using System.Text;

namespace Garletor.Tools.Msi
{
    /// <summary>
    /// A Windows Installer handle. One that is owned is closed on Dispose; one lent by Windows
    /// Installer, such as a message record given to a UI handler, is left open.
    /// </summary>
    public class MSIHandle : IDisposable
    {
        private readonly bool ownsHandle;

        public MSIHandle(IntPtr handle, bool ownsHandle)
        {
            Handle = handle;
            this.ownsHandle = ownsHandle;
        }

        public IntPtr Handle { get; private set; }

        public void Dispose()
        {
            if (ownsHandle && Handle != IntPtr.Zero)
            {
                API.MsiCloseHandle(Handle);
            }
            Handle = IntPtr.Zero;
        }
    }

    /// <summary>
    /// A Windows Installer record. The indexer counts from 0 over fields 1 and up; field 0 holds
    /// the template that Format fills in.
    /// </summary>
    public class MSIRecord : IDisposable
    {
        private readonly MSIHandle handle;

        public MSIRecord(MSIHandle recordHandle)
        {
            handle = recordHandle ?? throw new ArgumentNullException(nameof(recordHandle));
        }

        public int Count => API.MsiRecordGetFieldCount(handle.Handle);

        public string this[int index]
        {
            get
            {
                return Utility.ReadString((StringBuilder buffer, ref int length) =>
                    API.MsiRecordGetString(handle.Handle, index + 1, buffer, ref length));
            }
        }

        /// <summary>The record's text, formatted by Windows Installer from its template.</summary>
        public string Format()
        {
            return Utility.ReadString((StringBuilder buffer, ref int length) =>
                API.MsiFormatRecord(IntPtr.Zero, handle.Handle, buffer, ref length));
        }

        public void Dispose()
        {
            handle.Dispose();
        }
    }
}
