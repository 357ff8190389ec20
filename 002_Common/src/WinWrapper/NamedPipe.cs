/*
 * Client side of a named-pipe protocol with a parent process: Create connects and announces
 * itself, and RunLoop reads one JSON command per call and hands it to ExeCommand. Commands are
 * checked against this process's id and then drive one FileDownloader: start creates and starts
 * it, pause and resume pass the call on, progress replies with bytes written and the interrupt
 * reason, and complete replies with the result and ends the process. Replies carry the received
 * opcode and opid, so the parent can match them.
 */
using System;
using System.Collections.Generic;
using System.IO.Pipes;
using Common;
using Newtonsoft.Json;
using System.Timers;

namespace WinWrapper
{
    class NamedPipe
    {
        private const string _NAMEDPIPE = "lanvatix_namedpipe";
        private FileDownloader m_downloader = null;
        private PipeStreamString m_stream = null;
        private Timer m_timer;

        public NamedPipe()
        {
        }

        /// <summary>
        /// Builds a one-second timer that starts disabled, with UpdateProgress attached as its
        /// handler.
        /// </summary>
        private void StartTimer() {
            m_timer = new Timer();
            m_timer.Interval = 1000;
            m_timer.Enabled = false;
            m_timer.Elapsed += UpdateProgress;
        }

        /////////////////////////////////////////////////////////////////////
        // 连接命名管道_NAMEDPIPE，等待主进程发数据过来
        /////////////////////////////////////////////////////////////////////
        public void Create()
        {
            const PipeDirection dir = PipeDirection.InOut;
            var namedStream = new NamedPipeClientStream(".", _NAMEDPIPE, dir, PipeOptions.None,
                System.Security.Principal.TokenImpersonationLevel.None);

            // Connect without a timeout blocks until the parent has created the pipe server, so
            // Create returns only once connected.
            namedStream.Connect();

            m_stream = new PipeStreamString(namedStream);
            // The connected message carries an empty data dictionary and no opid, because
            // SendCommand fills in the rest.
            m_stream.SendCommand(Operation.OP_CONNECTED, null);
        }

        /////////////////////////////////////////////////////////////////////
        // 轮询等待接受主程序数据
        // 遇到"download_start"则开始下载
        // 阻塞的管道，直到前进程,收到回复信号。
        /////////////////////////////////////////////////////////////////////
        public void RunLoop()
        {
            // Read blocks until a whole message arrives; a read failure or closed pipe gives null,
            // which is skipped.
            var recvJson = m_stream.Read();
            if(!String.IsNullOrEmpty(recvJson))
            {
                ExeCommand(recvJson);
            }
        }

        /////////////////////////////////////////////////////////////////////
        // 解析命令，进行下载
        /////////////////////////////////////////////////////////////////////
        public void ExeCommand(string json)
        {
            Logger.Debug("ExeCommand json: " + json);

            Operation op = null;
            try {
                op = JsonConvert.DeserializeObject<Operation>(json);
            }
            catch (Exception e)
            {
                Logger.Error("Deserialize JSON Failed: " + e.Message);
                return;
            }

            // Messages whose pid differs from this process's id are dropped, so the parent must
            // put the child's pid in every command.
            if ( op.pid != WinMain.Pid) {
                Logger.Error("GET WRONG MESSAGE:");
                Logger.Error("Received PID "+op.pid+" != "+ WinMain.Pid);
                return;
            }

            // Pause, resume, progress and complete all use m_downloader, so they expect a start
            // command to have arrived first.
            if (op.opcode == Operation.OP_DOWNLOAD_START)
            {
                var downDict = op.data;
                CreateDownload(downDict);
                m_downloader.Start();
                
            }
            else if (op.opcode == Operation.OP_DOWNLOAD_PAUSE)
            {
                m_downloader.Pause();
            }
            else if (op.opcode == Operation.OP_DOWNLOAD_RESUME)
            {
                m_downloader.Resume();
            }
            else if (op.opcode == Operation.OP_DOWNLOAD_PROGRESS)
            {
                Dictionary<string, object> data = new Dictionary<string, object>();
                data[ProgressDown.byteWritten] = m_downloader.ByteWritten;
                data[ProgressDown.interruptReason] = m_downloader.InterruptReason;
                // The reply keeps op's opcode and opid, while SendCommand replaces the pid with
                // this process's id.
                m_stream.SendCommand(op, data);
            }
            else if (op.opcode == Operation.OP_DOWNLOAD_COMPLETE)
            {
                Dictionary<string, object> data = new Dictionary<string, object>();
                // result is 1 only when the bytes written equal the expected size.
                data[CompleteDown.result] = m_downloader.Done ? 1 : 0;
                m_stream.SendCommand(op, data);

                // Main checks EndProcess after RunLoop returns, so the process ends right after
                // this reply is written.
                WinMain.EndProcess = true;
            }
        }

        /// <summary>
        /// Expects downloadUrl and destination as strings and size as a boxed long, which is how
        /// Json.NET stores integers in a Dictionary&lt;string, object&gt;; a missing key throws
        /// KeyNotFoundException out of ExeCommand.
        /// </summary>
        private void CreateDownload(Dictionary<string, object>downDict) {
            string downloadUrl = (string)downDict[StartDown.downloadUrl];
            Logger.Debug("Download URL: " + downloadUrl);
            string destination = (string)downDict[StartDown.destination];
            long size = (long)downDict[StartDown.size];
            
            // Each start command replaces the downloader with a fresh instance built from the
            // message.
            m_downloader = new FileDownloader();
            m_downloader.Init(downloadUrl, destination, size);
            m_downloader.Completed = OnDownComplete;
            m_downloader.Progress = new System.Progress<long>((byteWritten) =>
            {
            });

            m_downloader.ProgressUpdated = (downloader) =>
            {
            };
        }

        private void OnDownComplete() {

        }

        private void UpdateProgress(object obj, ElapsedEventArgs args)
        {
            if (m_downloader != null && !m_downloader.Done && m_downloader.AllowedToRun)
            {
            }
        }
        
    }
}
