/*
 * Appends timestamped messages to daily text files in the app's log folder: ordinary messages in
 * one file series, exceptions in another. Init must run first to set the folder; until then every
 * write is skipped. Writes never throw into the caller.
 */
using System;
using System.IO;

namespace SelsaRo
{
    class Logger
    {
        /// <summary>
        /// Null until Init runs, and both writers return immediately while it is empty.
        /// </summary>
        private static string logsDirectory;

        public static void Init(Android.Content.Context context)
        {
            logsDirectory = AndroidCompat.GetLogsDirectory(context);
        }

        public static void UpdateLog(string Message)
        {
            try
            {
                if (string.IsNullOrEmpty(logsDirectory))
                    return;

                // Each entry is prefixed with local time as "MM-dd-yyyy HH:mm:ss> ".
                Message = DateTime.Now.ToString("MM-dd-yyyy HH:mm:ss") + "> " + Message;
                string path = logsDirectory;

                // The date alone names the file, so one file is used per day.
                string filepath = DateTime.Now.ToString("MM-dd-yyyy");

                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }

                path = path + "/Log " + filepath + ".txt";

                // Both branches write the same text; each entry is followed by a blank line.
                if (File.Exists(path))
                {
                    using (StreamWriter w = File.AppendText(path))
                    {
                        w.Write(Message + Environment.NewLine + Environment.NewLine);
                    }
                }
                else
                {
                    using (StreamWriter sw = File.CreateText(path))
                    {
                        sw.Write(Message + Environment.NewLine + Environment.NewLine);
                    }
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Same as UpdateLog but writes to the "Exceptions" daily file.
        /// </summary>
        public static void UpdateException(string Message)
        {
            try
            {
                if (string.IsNullOrEmpty(logsDirectory))
                    return;

                Message = DateTime.Now.ToString("MM-dd-yyyy HH:mm:ss") + "> " + Message;
                string path = logsDirectory;

                string filepath = DateTime.Now.ToString("MM-dd-yyyy");

                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }

                path = path + "/Exceptions " + filepath + ".txt";

                if (File.Exists(path))
                {
                    using (StreamWriter w = File.AppendText(path))
                    {
                        w.Write(Message + Environment.NewLine + Environment.NewLine);
                    }
                }
                else
                {
                    using (StreamWriter sw = File.CreateText(path))
                    {
                        sw.Write(Message + Environment.NewLine + Environment.NewLine);
                    }
                }
            }
            catch (Exception) { }
        }
    }
}
