/*
 * Plays the main application against a built helper. The pipe server exists before the helper
 * starts, so the helper has something to connect to. A background thread turns every incoming
 * frame into a JsonObject in inbox. The constructor returns only once the helper has announced
 * itself with a connected message carrying its own process id. Tests then either Send without
 * waiting, or Request, which pairs a send with the next message in inbox; any unexpected message
 * queued ahead of a reply makes Request fail. Connecting, Receive and Exited each wait at most 20
 * s.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using PipeHost;
using Xunit;

// Every helper connects to the one pipe name, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// The main application's side of the pipe: starts a built helper and talks to it.
    /// </summary>
    sealed class HelperProcess : IDisposable
    {
        static readonly TimeSpan WAIT = TimeSpan.FromSeconds(20);
        readonly NamedPipeServerStream server;
        readonly Process process;
        /// <summary>
        /// Filled only by the reader thread; a message taken by NothingReceived is gone for later
        /// Receive calls.
        /// </summary>
        readonly BlockingCollection<JsonObject> inbox = new BlockingCollection<JsonObject>();
        /// <summary>
        /// Counts up from 1 for each helper and is sent as a string; replies are matched on it.
        /// </summary>
        int opid;

        public HelperProcess(string dll, string workDir, params string[] args)
        {
            server = new NamedPipeServerStream(PipeFrame.PIPE_NAME, PipeDirection.InOut, 1,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            // The helper runs as dotnet with the dll from the test output folder, and workDir as
            // its current directory.
            var start = new ProcessStartInfo("dotnet") { WorkingDirectory = workDir, RedirectStandardOutput = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, dll));
            foreach (string arg in args)
            {
                start.ArgumentList.Add(arg);
            }
            process = Process.Start(start);
            // stdout is redirected and read into an empty handler, so the helper's console output
            // neither shows up nor fills the redirect and blocks the helper.
            process.OutputDataReceived += (sender, e) => { };
            process.BeginOutputReadLine();

            Assert.True(server.WaitForConnectionAsync().Wait(WAIT), "the helper did not connect");
            new Thread(() =>
            {
                string message;
                try
                {
                    while ((message = PipeFrame.Read(server)) != null)
                    {
                        // A frame that is not a JSON object throws here and silently ends the
                        // reader thread.
                        inbox.Add(JsonNode.Parse(message).AsObject());
                    }
                }
                catch (Exception) { } // ClosePipe ended the read
            }) { IsBackground = true }.Start();

            JsonObject connected = Receive();
            Assert.Equal("connected", (string)connected["opcode"]);
            Assert.Equal(Pid, (int)connected["pid"]);
        }

        public int Pid => process.Id;

        public JsonObject Receive()
        {
            Assert.True(inbox.TryTake(out JsonObject message, WAIT), "no message from the helper");
            return message;
        }

        /// <summary>
        /// True when no message arrives within the given time; if one does come, it is consumed.
        /// </summary>
        public bool NothingReceived(int milliseconds) => !inbox.TryTake(out _, milliseconds);

        /// <summary>
        /// With inPieces the frame goes out in two writes, 300 ms apart, split inside the JSON.
        /// </summary>
        public string Send(string opcode, object data = null, int? pid = null, bool inPieces = false)
        {
            // Same shape as the operations Program.cs builds; pid defaults to the helper's own, so
            // a test can aim at another pid.
            var op = new JsonObject
            {
                ["opcode"] = opcode,
                ["opid"] = (++opid).ToString(),
                ["data"] = JsonSerializer.SerializeToNode(data ?? new { }),
                ["pid"] = pid ?? Pid,
            };
            // The header gives the full length, but only the first 10 bytes of JSON follow at
            // first, so the helper sees a whole header and a partial body until the rest arrives.
            if (inPieces)
            {
                byte[] body = Encoding.UTF8.GetBytes(op.ToJsonString());
                server.Write(new byte[] { (byte)(body.Length >> 8), (byte)(body.Length & 255) });
                server.Write(body, 0, 10);
                server.Flush();
                Thread.Sleep(300);
                server.Write(body, 10, body.Length - 10);
                server.Flush();
            }
            else
            {
                PipeFrame.Write(server, op.ToJsonString());
            }
            return (string)op["opid"];
        }

        /// <summary>
        /// Sends one operation and returns the data of its reply.
        /// </summary>
        public JsonObject Request(string opcode, object data = null)
        {
            string sent = Send(opcode, data);
            JsonObject reply = Receive();
            Assert.Equal(opcode, (string)reply["opcode"]);
            Assert.Equal(sent, (string)reply["opid"]);
            // Throws if the reply carries no data object.
            return reply["data"].AsObject();
        }

        public bool Exited() => process.WaitForExit(WAIT);

        /// <summary>
        /// Closes the main application's end of the pipe, as when the main application quits.
        /// </summary>
        public void ClosePipe() => server.Dispose();

        /// <summary>
        /// Kills a helper that is still running and waits for it before closing the pipe; after
        /// ClosePipe the second dispose of server has no further effect.
        /// </summary>
        public void Dispose()
        {
            if (!process.HasExited)
            {
                process.Kill();
            }
            process.WaitForExit();
            server.Dispose();
        }
    }
}
