/*
 * Downloads one HTTP resource into a local file in chunks and resumes from the file's current
 * length, so a paused or interrupted transfer can continue. Init sets the source, destination and
 * expected size. Start takes any existing file length as ByteWritten and calls Resume, which runs
 * LaunchDownload on a thread-pool task under m_loopLock. LaunchDownload sends a ranged GET and
 * passes the response stream to ReadBufferLoop, which appends each chunk and reports progress
 * until end of stream, an error, or a pause or cancel. When a loop ends without a pause,
 * CompletedAndClearAll fires Completed and drops the callbacks.
 */
using System;
using System.Threading.Tasks;
using System.IO;
using System.Net;
using System.Threading;
using System.Collections.Generic;

namespace Common
{
    public class FileDownloader
    {
        /// <summary>
        /// Default read buffer of 1 MiB, so each loop pass writes at most 1,048,576 bytes.
        /// </summary>
        private const int DEFAULT_CHUNKSIZE = 1024 * 1024;
        /// <summary>
        /// 180 * 1000 ms is a three-minute limit, used for both the connect timeout and the
        /// per-read timeout of every request.
        /// </summary>
        private const int TIME_OUT_MILLISECOND = 180 * 1000;

        private IProgress<long> m_progress;
        /// <summary>
        /// The pause and cancel flags are volatile because callers set them on other threads while
        /// the download loop polls them on its task thread.
        /// </summary>
        private volatile bool m_cancelled;
        private volatile bool m_paused;
        /// <summary>
        /// Set only by GetContentLength when the HEAD request fails; Init resets it to Success.
        /// </summary>
        private WebExceptionStatus m_httpStatus;

        private string m_source;
        private string m_destination;
        private int m_chunkSize;
        private long m_contentLength;
        /// <summary>
        /// Serialises download loops: a new Resume waits here until a loop still blocked in a read
        /// has returned, so two loops never append to the same file at once.
        /// </summary>
        private readonly object m_loopLock = new object();
        
        /// <summary>
        /// Invoked with this downloader after each chunk written while running; cleared when the
        /// download completes.
        /// </summary>
        public Action<FileDownloader> ProgressUpdated;

        /// <summary>
        /// Process-wide settings to apply before any request: up to 1024 concurrent connections per
        /// host, no default proxy, and no Expect: 100-continue handshake.
        /// </summary>
        public static void SetupHttpConfig()
        {
            ServicePointManager.DefaultConnectionLimit = 1024;
            WebRequest.DefaultWebProxy = null;
            ServicePointManager.Expect100Continue = false;
        }

        /// <summary>
        /// Turns false as soon as Pause or Cancel is called; ReadBufferLoop checks it before each
        /// read and before reporting progress.
        /// </summary>
        public bool AllowedToRun { get { return !m_paused && !m_cancelled; } }

        public IProgress<long> Progress { set { m_progress = value; } }
        public Action Completed { private get; set; }

        public string InterruptReason { get; private set; }
        /// <summary>
        /// Also the resume offset, because LaunchDownload requests the range that starts at this
        /// byte count.
        /// </summary>
        public long ByteWritten { get; private set; } = 0;
        public long ContentLength {
            get { return m_contentLength; }
            set { m_contentLength = value; }
        }
        /// <summary>
        /// True only when exactly the expected size has been written; a file larger than
        /// ContentLength leaves it false.
        /// </summary>
        public bool Done { get { return ContentLength == ByteWritten; } }

        /// <summary>
        /// Resets the flags, the status and the byte count so one instance can be reused for a new
        /// download; the file on disk is left as it is.
        /// </summary>
        public void Init(string source, string destination, long size, int chunkSize = DEFAULT_CHUNKSIZE)
        {
            Logger.Debug("Init source: " + source);
            Logger.Debug("Init destination: " + destination);
            Logger.Debug("Init size: " + size);
            Logger.Debug("Init chunkSize: " + chunkSize);

            m_cancelled = false;
            m_paused = false;
            m_httpStatus = WebExceptionStatus.Success;

            m_source = source;
            m_destination = destination;
            m_chunkSize = chunkSize;
            m_contentLength = size;
            ByteWritten = 0;
        }

        /// <summary>
        /// Sends a HEAD request and returns the server's Content-Length, or -1 when a WebException
        /// occurs, whose status is then kept in m_httpStatus; a response without that header also
        /// gives -1.
        /// </summary>
        public long GetContentLength()
        {
            var ret = -1L;

            var request = (HttpWebRequest)WebRequest.Create(m_source);
            request.Method = "HEAD";
            request.Timeout = TIME_OUT_MILLISECOND;
            request.ReadWriteTimeout = TIME_OUT_MILLISECOND;
            request.Proxy = null;
            request.KeepAlive = false;
            try {
                using (var response = request.GetResponse()) {
                    ret = response.ContentLength;
                }
            }
            catch (WebException ex) {
                m_httpStatus = ex.Status;
                Logger.Error("[ Download Error ] Status Code : " + m_httpStatus);
                Logger.Error("[ Download Error ] Exception Message : " + ex.Message);
                return -1;
            } finally {
                request.Abort();
            }

            return ret;
        }

        /// <summary>
        /// Runs one GET pass from the current ByteWritten offset until end of stream or a stop;
        /// request errors are logged into InterruptReason instead of thrown, except the
        /// InvalidOperationException when called while paused or cancelled.
        /// </summary>
        private void LaunchDownload()
        {
            if (!AllowedToRun)
            {
                throw new InvalidOperationException();
            }

            var request = (HttpWebRequest)WebRequest.Create(m_source);
            request.Method = "GET";
            request.UserAgent = "";
            request.Timeout = TIME_OUT_MILLISECOND;
            request.ReadWriteTimeout = TIME_OUT_MILLISECOND;
            request.Proxy = null;
            request.KeepAlive = false;
            // AddRange(n) sends Range: bytes=n-, so with 5,000,000 bytes already on disk the
            // server is asked for everything from byte 5,000,000 on.
            request.AddRange(ByteWritten);

            // With the full size already on disk nothing is fetched; m_paused stays false, so the
            // caller still fires Completed.
            if (Done) return;

            try
            {
                using (var response = request.GetResponse())
                {
                    using (var target = response.GetResponseStream())
                    {
                        // Append mode puts each chunk after the bytes already on disk, which
                        // matches the range offset; ReadWrite sharing lets other handles read the
                        // file while it grows.
                        using (var fs = new FileStream(m_destination, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                        {
                            ReadBufferLoop(fs, target);

                            fs.Flush();
                        }
                    }
                }
            }
            catch (WebException ex)
            {
                Logger.Error("ex.Status: " + ex.Status + "; ex.Message: " + ex.Message);
                InterruptReason = ex.Message;
            }
            catch (Exception ex)
            {
                Logger.Error("Exception: " + ex.Message);
                InterruptReason = ex.Message;
            }
            finally
            {
                Logger.Info("Download Loop End");
            }
        }
        
        /// <summary>
        /// Reads up to m_chunkSize bytes per pass and appends them; leaves on end of stream, on any
        /// read exception with its message in InterruptReason, or when paused or cancelled between
        /// chunks.
        /// </summary>
        private void ReadBufferLoop(FileStream fs, Stream responseStream) {
            for (; ; ) {
                // why not in while(): pause operation, need IsCancellationRequested to pause down
                if (!AllowedToRun) break;

                // Read may return fewer bytes than requested, so only the first readCount bytes of
                // this buffer are written.
                var buffer = new byte[m_chunkSize]; 
                var readCount = 0;
                try
                {
                    readCount = responseStream.Read(buffer, 0, buffer.Length);
                }
                catch (WebException ex)
                {
                    if (ex.Status == WebExceptionStatus.Timeout)
                    {
                        Logger.Warning("Download Read Exception: " + ex.Message);
                    }
                    else {
                        Logger.Error("Download Read Exception: " + ex.Message);
                    }
                    InterruptReason = ex.Message;
                    break;
                }
                catch (Exception ex)
                {
                    Logger.Error("Download Read Exception: " + ex.Message);
                    InterruptReason = ex.Message;
                    break;
                }

                // Read EOF
                if (readCount == 0) break;

                fs.Write(buffer, 0, readCount);
                
                // Counted after the write, so ByteWritten never includes bytes not yet handed to
                // the file stream.
                ByteWritten += readCount;
                
                if (AllowedToRun)
                {
                    m_progress?.Report(ByteWritten);
                    ProgressUpdated?.Invoke(this);
                }
            }
        }
        
        /// <summary>
        /// A paused loop has already ended and nothing else will fire Completed, so Cancel does it
        /// here; a running loop sees the flag and completes on its own.
        /// </summary>
        public void Cancel()
        {
            m_cancelled = true;
            if (m_paused) { 
                CompletedAndClearAll();
            }
        }

        /// <summary>
        /// Only sets the flag; the loop stops once its current read returns, which can take up to
        /// the read timeout.
        /// </summary>
        public void Pause()
        {
            m_paused = true;
        }

        public bool getPaused() {
            return m_paused;
        }

        /// <summary>
        /// Refuses to start without a positive expected size. An existing destination file counts
        /// as a partial download whose length becomes the resume offset, and the parent directory
        /// is created before Resume launches the loop.
        /// </summary>
        public void Start()
        {
            if (ContentLength <= 0)
            {
                Logger.Error ("[Download File Fatal] ContentLenght <= 0");
                return;
            }

            var dir = Path.GetDirectoryName(m_destination);
            if (FileHelper.IsFile(m_destination))
            {
                var size = new FileInfo(m_destination).Length;
                ByteWritten = Math.Max(size, 0);
            }

            if (!string.IsNullOrEmpty(dir))
            {
                FileHelper.CreateDir(dir);
            }

            Resume();
        }

        /// <summary>
        /// Clears the stop flags and the last interrupt reason, then starts a new loop on the
        /// thread pool and returns at once.
        /// </summary>
        public void Resume()
        {
            m_cancelled = false;
            m_paused = false;
            InterruptReason = null;

            // 上一个下载循环可能还阻塞在读取中，等它结束后再开始，避免两个循环同时写同一个文件
            Action loopStart = () =>
            {
                lock (m_loopLock)
                {
                    LaunchDownload();

                    // A paused loop ends without completing, so a later Resume or Cancel decides
                    // what happens next.
                    if (m_paused) {
                        return;
                    }

                    CompletedAndClearAll();
                }
            };

            // TaskScheduler.Default keeps the loop on the thread pool rather than on any ambient
            // scheduler; the continuation runs only when the task faulted and, unless paused,
            // records the innermost message and completes.
            Task.Factory
            .StartNew(loopStart, CancellationToken.None, TaskCreationOptions.None, TaskScheduler.Default)
            .ContinueWith((t) => {
                if (!m_paused) {
                    InterruptReason = t.Exception.GetBaseException().Message;
                    CompletedAndClearAll();
                }
            },TaskContinuationOptions.OnlyOnFaulted);

            // StackOverflow: Why use become preferring TaskContinuationOptions.ExecuteSynchronously over async/await in .NET 4.0?
            // 在这里不使用await的原因: await的行为是将当前task从创建它的线程里切进线程池。
        }

        /// <summary>
        /// Callbacks are nulled after firing, so Completed runs only once until it is set again,
        /// and whatever the callbacks hold is released.
        /// </summary>
        private void CompletedAndClearAll()
        {
            Completed?.Invoke();
            Completed = null;
            Progress = null;
            ProgressUpdated = null;
        }
    }
}
