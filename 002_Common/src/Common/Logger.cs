/*
 * Minimal console logger: Warning, Info and Error write a tagged line to standard output, and
 * Debug discards its message. WriteLog appends text to a per-day file in a Logs folder under the
 * application base directory and creates that folder first.
 */
using System.IO;
using System;

namespace Common
{
    class Logger
    {
        public static void Warning(string message)
        {
            Console.WriteLine("[Warning]:" + message);
        }

        public static void Debug(string message)
        {
        }

        public static void Info(string message)
        {
            Console.WriteLine("[Info]:" + message);

            
        }

        public static void Error(string message)
        {
            Console.WriteLine("[Error]:" + message);
        }

        static private void WriteLog(string text) {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            dir = Path.Combine(dir, "Logs\\");
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
            // The file is named after the current date in yyyyMMdd form, so each day gets its own
            // file.
            using (StreamWriter file = File.AppendText(Path.Combine(dir, string.Format("{0}.txt", DateTime.Now.ToString("yyyyMMdd")))))
            {
                file.WriteLine(text);
                file.Close();
            }
        }
    }
}
