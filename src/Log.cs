/*
 * Keeps a process-wide in-memory log as one growing string, with each entry stamped with the
 * current local time. Writers are serialised by a lock. The text is discarded once it passes about
 * a million characters.
 */
using System;

namespace ledAsync
{
    public class Log
    {
        private static string logString = "";
        private static object logLock = new object();

        /// <summary>
        /// Reads without the lock. Reading the reference is atomic, so a caller gets the whole text
        /// from either just before or just after a concurrent Add.
        /// </summary>
        public static string Get()
        {
            return logString;
        }

        public static void Add(string newInfo, bool bDisplayLog = false)
        {
            if (newInfo == null) return;
            if (newInfo.Length == 0) return;

            if (bDisplayLog)
            {
                Console.WriteLine(newInfo);
            }

            lock (logLock)
            {
                // 1024 * 1024 counts characters, not bytes. When it is exceeded, all earlier
                // entries are dropped before the new one is added.
                if (logString.Length > 1024 * 1024)
                {
                    logString = "";
                }

                logString = logString + " " + DateTime.Now.ToString() + " :  " + newInfo + "\r\n";
            }
        }

        public static void Clear()
        {
            lock (logLock)
            {
                logString = "";
            }
        }

    }
}
