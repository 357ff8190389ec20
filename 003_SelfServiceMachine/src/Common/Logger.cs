/*
 * Prints each message to the console behind a bracketed level tag such as "[Error]:". WriteLog
 * appends one line to a text file named by the current day, inside a Logs folder under the
 * application base directory. It creates that folder first when it is missing.
 */
using System;
using System.IO;

namespace Common
{
    class Logger
    {
        public static void Fatal(string message) => Console.WriteLine("[Fatal]:" + message);
        public static void Warning(string message) => Console.WriteLine("[Warning]:" + message);
        public static void Debug(string message) => Console.WriteLine("[Debug]:" + message);
        public static void Info(string message) => Console.WriteLine("[Info]:" + message);
        public static void Error(string message) => Console.WriteLine("[Error]:" + message);

        private static void WriteLog(string text)
        {
            string savePath = AppDomain.CurrentDomain.BaseDirectory;
            savePath = Path.Combine(savePath, "Logs\\");
            if (!Directory.Exists(savePath))
            {
                Directory.CreateDirectory(savePath);
            }
            string saveFile = Path.Combine(savePath, $"{DateTime.Now.ToString("yyyyMMdd")}.txt");
            using (StreamWriter sw = File.AppendText(saveFile))
            {
                sw.WriteLine(text);
                sw.Close();
            }
        }
    }
}
