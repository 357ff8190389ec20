/*
 * Extracts an archive by running 7z.exe from the current working directory and waiting for it to
 * exit. Returns the tool's exit code, or -1 if the process could not be started.
 */
using System.Diagnostics;
using System.IO;

using Common;

namespace Updater.Script
{
    class Unzip
    {
        private const string _UNZIP_EXE_FILE = "7z.exe";

        public static int Decompress(string zipFile, string tarDir = "", string otherArgs="", bool needDelete = true)
        {
            string args = "";
            if (string.IsNullOrEmpty(tarDir))
            {
                // The default target is a folder named after the archive, placed beside it;
                // C:\cache\patch.zip extracts to C:\cache\patch.
                tarDir = Path.GetDirectoryName(zipFile) + @"\" + Path.GetFileNameWithoutExtension(zipFile);
            }

            FileHelper.CreateDir(tarDir);

            // Builds x "zip" -y -aoa -o"dir": extract with paths, answer yes to prompts and
            // overwrite existing files. otherArgs follows the closing quote directly, so it must
            // start with a space.
            args += $" x \"{zipFile}";
            args += "\" -y -aoa -o\"" + tarDir;
            args += $"\"{otherArgs}";

            int errCode = 0;
            Process process = null;
            try
            {
                string exeFile = System.IO.Directory.GetCurrentDirectory() + Path.DirectorySeparatorChar + _UNZIP_EXE_FILE;
                process = new Process
                {
                    StartInfo = {
                        FileName = exeFile,
                        Arguments = args,
                        UseShellExecute = false,
                        RedirectStandardOutput = false,
                        CreateNoWindow = true,
                        RedirectStandardError = false
                    }
                };
                process.Start();
                process.WaitForExit();
                errCode = process.ExitCode;
            }
            catch (System.Exception e)
            {
                errCode = -1;
                System.Console.WriteLine(e);
            }

            // The archive is deleted whether or not extraction succeeded.
            if (needDelete)
            {
                FileHelper.Delete(zipFile);
            }

            process?.Close();

            return errCode;
        }
    }
}
