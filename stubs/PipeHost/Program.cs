// Stand-in for the kiosk's main application, which owns the server side of the pipe
// lanvatix_namedpipe and is not part of this project. It starts one helper (download.exe or
// ssm.exe), prints each message the helper sends as one JSON line, and sends the lines typed on
// stdin, "opcode" or "opcode {json data}", as operations addressed to the helper's process id.
using System;
using System.Diagnostics;
using System.IO.Pipes;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace PipeHost
{
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: PipeHost <helper command> [arguments]");
                return 2;
            }

            using var server = new NamedPipeServerStream(PipeFrame.PIPE_NAME, PipeDirection.InOut, 1,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            var start = new ProcessStartInfo(args[0]);
            foreach (string arg in args[1..])
            {
                start.ArgumentList.Add(arg);
            }
            using Process helper = Process.Start(start);

            Task connect = server.WaitForConnectionAsync();
            if (Task.WaitAny(connect, helper.WaitForExitAsync()) != 0)
            {
                Console.Error.WriteLine("the helper exited without connecting");
                return 1;
            }

            var reader = new Thread(() =>
            {
                string message;
                while ((message = PipeFrame.Read(server)) != null)
                {
                    Console.WriteLine(message);
                }
            });
            reader.Start();

            new Thread(() =>
            {
                int opid = 0;
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    line = line.Trim();
                    if (line.Length == 0)
                    {
                        continue;
                    }
                    int space = line.IndexOf(' ');
                    try
                    {
                        var op = new JsonObject
                        {
                            ["opcode"] = space < 0 ? line : line[..space],
                            ["opid"] = (++opid).ToString(),
                            ["data"] = space < 0 ? new JsonObject() : JsonNode.Parse(line[(space + 1)..]),
                            ["pid"] = helper.Id,
                        };
                        PipeFrame.Write(server, op.ToJsonString());
                    }
                    catch (Exception ex)
                    {
                        Console.Error.WriteLine("not sent: " + ex.Message);
                    }
                }
            }) { IsBackground = true }.Start();

            helper.WaitForExit();
            reader.Join();
            return helper.ExitCode;
        }
    }
}
