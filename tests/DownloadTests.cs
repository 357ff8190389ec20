/*
 * Runs the download helper end to end. xUnit builds the class anew for each test, so each test
 * gets a fresh temp folder and helper. A test sends download_start pointing at a local FileServer,
 * then polls download_progress until the file is written. The server records every Range header it
 * receives, so tests can check exactly where each request resumed. Its ChunkDelay slows the
 * transfer so that pause and resume land partway through the file. Dispose stops the helper, whose
 * working directory is the folder, before deleting that folder.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using System.Threading;
using Xunit;

namespace Tests
{
    public class DownloadTests : IDisposable
    {
        /// <summary>
        /// 400 KiB, that is 100 of the server's 4096-byte chunks; a transfer counts as complete
        /// when byteWritten reaches exactly this.
        /// </summary>
        const int SIZE = 400 * 1024;
        readonly FileServer files = new FileServer(SIZE);
        readonly string dir = Path.Combine(Path.GetTempPath(), "download-test-" + Guid.NewGuid().ToString("N"));
        readonly HelperProcess download;

        public DownloadTests()
        {
            Directory.CreateDirectory(dir);
            download = new HelperProcess("download.dll", dir);
        }

        public void Dispose()
        {
            download.Dispose();
            files.Dispose();
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// Two levels of folders that do not exist yet, so the helper has to create them before
        /// writing.
        /// </summary>
        string Destination => Path.Combine(dir, "not", "yet", "file.bin");

        void Start(string path, bool inPieces = false)
        {
            download.Send("download_start", new { downloadUrl = files.Url + path, destination = Destination, size = SIZE }, inPieces: inPieces);
        }

        JsonObject Progress() => download.Request("download_progress");
        long Written() => (long)Progress()["byteWritten"];

        /// <summary>
        /// Polls every 100 ms and fails the test once 20 s pass without done returning true.
        /// </summary>
        static void WaitUntil(Func<bool> done)
        {
            var watch = Stopwatch.StartNew();
            while (!done())
            {
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(20), "timed out");
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Checks both what the helper reports (all bytes, no interruptReason) and what is on disk,
        /// then that download_complete answers 1 and that the helper exits on its own afterwards.
        /// </summary>
        void AssertCompletesWhole()
        {
            WaitUntil(() => Written() == SIZE);
            Assert.Null((string)Progress()["interruptReason"]);
            // Polled rather than read once, so a file that is still growing after byteWritten
            // reaches SIZE does not fail the test.
            WaitUntil(() => new FileInfo(Destination).Length == SIZE);
            Assert.Equal(files.Data, File.ReadAllBytes(Destination));
            Assert.Equal(1, (int)download.Request("download_complete")["result"]);
            Assert.True(download.Exited());
        }

        [Fact]
        public void DownloadsIntoANewFolder()
        {
            Start("file.bin");
            AssertCompletesWhole();
        }

        [Fact]
        public void ResumesAPartialFile()
        {
            // 100000 bytes are already in place, so the helper is expected to ask only for the
            // rest, in a single request with Range bytes=100000-.
            Directory.CreateDirectory(Path.GetDirectoryName(Destination));
            File.WriteAllBytes(Destination, files.Data[..100000]);
            Start("file.bin");
            AssertCompletesWhole();
            Assert.Equal(new[] { "bytes=100000-" }, files.Ranges);
        }

        [Fact]
        public void PauseStopsTheTransferAndResumeFinishesIt()
        {
            // 25 ms after each 4096-byte chunk stretches the 100 chunks to about 2.5 s, long
            // enough to pause partway.
            files.ChunkDelay = 25;
            Start("file.bin");
            WaitUntil(() => Written() > 0);
            download.Send("download_pause");
            long paused = -1;
            // Paused means byteWritten is unchanged across 500 ms; a read already under way when
            // the pause arrives can still add bytes, hence a loop rather than one check.
            WaitUntil(() =>
            {
                long before = Written();
                Thread.Sleep(500);
                paused = Written();
                return paused == before;
            });
            Assert.InRange(paused, 1, SIZE - 1);

            files.ChunkDelay = 0;
            download.Send("download_resume");
            AssertCompletesWhole();
            // Even the first request carries bytes=0-, and resuming asks from exactly the byte
            // count reported while paused, so nothing is fetched twice or skipped.
            Assert.Equal(new[] { "bytes=0-", $"bytes={paused}-" }, files.Ranges);
        }

        [Fact]
        public void ResumeWhileAReadIsStillWaitingKeepsOneTransfer()
        {
            // At 200 ms per chunk the helper is very likely waiting inside a read when pause and
            // resume arrive back to back; the file must still end up exactly equal to Data.
            files.ChunkDelay = 200;
            Start("file.bin");
            WaitUntil(() => Written() > 0);
            download.Send("download_pause");
            download.Send("download_resume");
            files.ChunkDelay = 0;
            AssertCompletesWhole();
        }

        [Fact]
        public void SplitMessagesAreReadWholeAndAClosedPipeEndsDownload()
        {
            // The download_start frame arrives in two parts 300 ms apart, so the helper has to
            // wait for the rest of the frame instead of parsing half the JSON.
            Start("file.bin", inPieces: true);
            WaitUntil(() => Written() == SIZE);
            // Closing the host end without any download_complete must still make the helper exit.
            download.ClosePipe();
            Assert.True(download.Exited());
        }

        [Fact]
        public void MissingFileIsReportedAndOtherPidsAreIgnored()
        {
            Start("missing.bin");
            WaitUntil(() => Progress()["interruptReason"] != null);

            // An operation addressed to another process id must draw no reply; a stray reply would
            // also break the opid check of the next Request.
            download.Send("download_progress", pid: download.Pid + 1);
            Assert.True(download.NothingReceived(500));

            // A transfer that failed answers download_complete with 0, and the helper still exits.
            Assert.Equal(0, (int)download.Request("download_complete")["result"]);
            Assert.True(download.Exited());
        }

        /// <summary>
        /// Serves Data at /file.bin from 127.0.0.1, honouring "Range: bytes=N-"; other paths are 404.
        /// </summary>
        sealed class FileServer : IDisposable
        {
            readonly HttpListener listener = new HttpListener();
            public readonly byte[] Data;
            public readonly ConcurrentQueue<string> Ranges = new ConcurrentQueue<string>();
            public readonly string Url;
            public volatile int ChunkDelay;

            public FileServer(int size)
            {
                Data = new byte[size];
                // Random is seeded with the size, so Data holds the same bytes on every run.
                new Random(size).NextBytes(Data);
                // Port 0 lets the system pick a free port; the probe is stopped again so
                // HttpListener can take that port.
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
                probe.Stop();
                listener.Prefixes.Add(Url);
                listener.Start();
                new Thread(() =>
                {
                    try
                    {
                        // GetContext throws once Dispose closes the listener, which is what ends
                        // this loop; each request is answered on the thread pool so a slow
                        // transfer does not hold up the next one.
                        while (true)
                        {
                            HttpListenerContext context = listener.GetContext();
                            ThreadPool.QueueUserWorkItem(_ => Answer(context));
                        }
                    }
                    catch (Exception) { }
                }) { IsBackground = true }.Start();
            }

            void Answer(HttpListenerContext context)
            {
                HttpListenerResponse response = context.Response;
                try
                {
                    if (context.Request.Url.AbsolutePath != "/file.bin")
                    {
                        response.StatusCode = 404;
                        response.Close();
                        return;
                    }
                    string range = context.Request.Headers["Range"];
                    int from = 0;
                    if (range != null)
                    {
                        Ranges.Enqueue(range);
                        // Only the open-ended form is understood: "bytes=100000-" loses its prefix
                        // to give "100000-", then its dash to give 100000; the reply is then 206
                        // with Content-Range bytes 100000-409599/409600 and a body of 309600
                        // bytes.
                        from = int.Parse(range["bytes=".Length..].TrimEnd('-'));
                        response.StatusCode = 206;
                        response.AddHeader("Content-Range", $"bytes {from}-{Data.Length - 1}/{Data.Length}");
                    }
                    response.ContentLength64 = Data.Length - from;
                    // Writes in 4096-byte chunks, sleeping ChunkDelay after each one; ChunkDelay
                    // is volatile because tests change it while a transfer is running.
                    for (int at = from; at < Data.Length; at += 4096)
                    {
                        response.OutputStream.Write(Data, at, Math.Min(4096, Data.Length - at));
                        Thread.Sleep(ChunkDelay);
                    }
                    response.Close();
                }
                catch (Exception)
                {
                    // A client that disconnects mid-body makes the write throw; Abort then drops
                    // the connection instead of finishing the response.
                    response.Abort();
                }
            }

            public void Dispose() => listener.Close();
        }
    }
}
