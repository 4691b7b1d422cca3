/*
 * Wraps recursive folder deletion, file deletion and Windows event-log writing so that any
 * exception they raise is swallowed. Callers get no result and cannot tell whether the operation
 * took place.
 */
using System.Diagnostics;
using System.IO;

namespace DALRITRO.Common
{
    /// <summary>
    /// Cleanup and logging helpers for the installer, which must never fail because of them.
    /// </summary>
    public static class Utility
    {
        public static void DeleteDirectoryWithNoException(string path)
        {
            try
            {
                // The true flag deletes all files and subfolders too; a missing folder throws, and
                // that is swallowed like any other failure.
                Directory.Delete(path, true);
            }
            catch
            {
            }
        }

        public static void DeleteFileWithNoException(string path)
        {
            try
            {
                File.Delete(path);
            }
            catch
            {
            }
        }

        public static void WriteEventLogWithNoException(string source, string message, EventLogEntryType type)
        {
            try
            {
                // Registering a new source can fail for lack of rights; the exception then skips
                // the write below.
                if (!EventLog.SourceExists(source))
                    EventLog.CreateEventSource(source, "Application");
                EventLog.WriteEntry(source, message, type);
            }
            catch
            {
            }
        }
    }
}
