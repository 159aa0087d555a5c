/*
 * Opens an installer database at a path, runs SQL queries on it and copies every result row into
 * memory as the text of its fields. OpenView is called after Open. FetchAll executes a View's
 * query and fills the list that enumeration returns. The View and the Database each release their
 * own handle when disposed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Garletor.Tools.Common;
using static Garletor.Tools.Msi.API;

namespace Garletor.Tools.Msi
{
    /// <summary>An installer package (.msi) opened as a database.</summary>
    public class Database : IDisposable
    {
        private readonly PathString path;
        private MSIHandle handle;

        public Database(PathString databasePath)
        {
            path = databasePath ?? throw new ArgumentNullException(nameof(databasePath));
        }

        public void Open(DatabaseOpenMode mode)
        {
            // MsiOpenDatabase takes the open mode as a pointer-sized value, so the enum goes
            // through int to IntPtr.
            Utility.TranslateError(MsiOpenDatabase(path.ToString(), (IntPtr)(int)mode, out IntPtr database));
            handle = new MSIHandle(database, true);
        }

        /// <summary>Prepares and runs a query; FetchAll then reads its rows.</summary>
        public View OpenView(string sql)
        {
            Utility.TranslateError(MsiDatabaseOpenView(handle.Handle, sql, out IntPtr view));
            return new View(new MSIHandle(view, true));
        }

        public void Dispose()
        {
            // Null-conditional because handle is null until Open runs, so disposing a database
            // that was never opened does nothing.
            handle?.Dispose();
        }
    }

    /// <summary>The rows of a query, each as the text of its fields.</summary>
    public class View : IDisposable, IEnumerable<string[]>
    {
        private const int ERROR_NO_MORE_ITEMS = 259;
        private readonly MSIHandle handle;
        private readonly List<string[]> rows = new List<string[]>();

        internal View(MSIHandle viewHandle)
        {
            handle = viewHandle;
        }

        public void FetchAll()
        {
            Utility.TranslateError(MsiViewExecute(handle.Handle, IntPtr.Zero));
            // Clearing first makes a second FetchAll replace the rows instead of adding to them.
            rows.Clear();
            int result;
            // Each record is disposed once its texts are copied. Status 259 marks the normal end
            // of the rows, so only other non-zero codes go to TranslateError.
            while ((result = MsiViewFetch(handle.Handle, out IntPtr row)) == 0)
            {
                using (MSIRecord record = new MSIRecord(new MSIHandle(row, true)))
                {
                    string[] fields = new string[record.Count];
                    for (int i = 0; i < fields.Length; i++)
                    {
                        fields[i] = record[i];
                    }
                    rows.Add(fields);
                }
            }
            if (result != ERROR_NO_MORE_ITEMS)
            {
                Utility.TranslateError(result);
            }
        }

        public IEnumerator<string[]> GetEnumerator()
        {
            return rows.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public void Dispose()
        {
            handle.Dispose();
        }
    }
}
