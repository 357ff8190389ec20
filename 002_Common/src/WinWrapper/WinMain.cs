/*
 * Entry point of a helper process that downloads files for a parent process. Main applies the HTTP
 * settings, records its own process id, connects the named pipe and then handles one command per
 * loop pass until EndProcess is set. TestDownload and TestSerialize are standalone checks of the
 * downloader and of Operation serialisation.
 */
using System;
using System.Diagnostics;
using System.IO;
using Newtonsoft.Json;
using Common;

namespace WinWrapper
{
    class WinMain
    {
        /// <summary>
        /// Set by the complete command or by a closed pipe, and checked by Main after each command.
        /// </summary>
        public static bool EndProcess { get; set; } = false;
        /// <summary>
        /// Stamped into every outgoing envelope and compared with the pid of every incoming one.
        /// </summary>
        public static int Pid { get; set; } = -1;

        void TestDownload() {
            bool exit = false;
            var downUrl = "https://downloads.example/package.zip";
            var downPath = "./test.zip";
            var size = 3709433293;
            var downloader = new FileDownloader();
            downloader.Init(downUrl, downPath, size);
            downloader.Completed = () =>
            {
                exit = true;
            };
            downloader.Progress = new System.Progress<long>((byteWritten) =>
            {

            });

            int step = 0;
            downloader.ProgressUpdated = (tmpDlo) =>
            {
                // Logs every hundredth chunk, so entries are at most 100 MiB apart with the
                // default 1 MiB buffer.
                if (step % 100 == 0)
                {
                    Logger.Debug("size : " + tmpDlo.ByteWritten);
                }
                step++;
            };

            Logger.Debug("Start Download");
            downloader.Start();

            // Busy-waits until the Completed callback sets the captured exit flag from the
            // download thread.
            do { } while (!exit);
        }

        void TestSerialize() {
            Operation op = new Operation();
            op.pid = Pid;
            op.opcode = "$opcode";
            op.opid = "$opid";

            try {
                var jsonOp = JsonConvert.SerializeObject(op);
                Logger.Debug("Json Pack "+ jsonOp);
            }
            catch (System.Exception e) {
                Logger.Debug("JsonConvert Exception "+e);
            }
            
        }

        /////////////////////////////////////////////////////////////////////
        // 入口
        /////////////////////////////////////////////////////////////////////
        static int Main(string[] args)
        {
            Logger.Info("[download.exe] v0.2.1-2019-1018-1640");

            var curDir = Directory.GetCurrentDirectory();
            Logger.Info("Current Directory: " + curDir);

            // Applied before any request is created, because these defaults affect only requests
            // made afterwards.
            FileDownloader.SetupHttpConfig();

            WinMain.Pid = Process.GetCurrentProcess().Id;

            var np = new NamedPipe();
            np.Create();
            while (!EndProcess)
            {
                np.RunLoop();
            }
            return 0;
        }
    }
}
