/*
 * Process entry point. It records its own process id for outgoing messages and creates the
 * named-pipe connection. It then picks simulated or real hardware from the first argument. Finally
 * it repeats NamedPipe.RunLoop until EndProcess becomes true, which PipeStreamString sets when the
 * pipe reaches end of stream.
 */
using Common;
using System;
using System.Text;
using System.Threading;

namespace SelfServiceMachine
{
    class Program
    {
        // 是否结束程序
        public static bool EndProcess { get; set; } = false;

        // 程序的Pid
        public static int Pid { get; set; } = -1;
        /// <summary>
        /// Set once in Main, before the loop starts, and read through the IHardware contract.
        /// </summary>
        public static IHardware hardware = null;

        static void Main(string[] args)
        {
            // 解决中文 Console 出现乱码
            Console.OutputEncoding = System.Text.Encoding.UTF8;
            Logger.Debug($"Console.IsInputRedirected: {Console.IsInputRedirected}");
            Logger.Debug($"Console.IsOutputRedirected: {Console.IsOutputRedirected}");
            Logger.Debug($"Console.IsErrorRedirected: {Console.IsErrorRedirected}");

            // 版本
            Logger.Debug("[ssm.exe] v0.0.1-2020-0629-1846");

            Logger.Debug("测试中文Log");

            string currentDirectory = System.IO.Directory.GetCurrentDirectory();
            Logger.Debug("Current Directory: " + currentDirectory);

            System.Diagnostics.Process curProcess = System.Diagnostics.Process.GetCurrentProcess();
            // Every Operation written by SendCommand carries this value as its pid.
            Program.Pid = curProcess.Id;

            Thread.Sleep(10); // 等待等待namedPipeName被创建
            NamedPipe newPipe = new NamedPipe();
            try
            {
                // A Create failure is logged at Debug level and rethrown, so the process stops
                // before any hardware is chosen.
                newPipe.Create();
            }
            catch (Exception ex)
            {
                Logger.Debug(ex.Message);
                throw ex;
            }

            // The hardware is created lazily, only after the pipe connects.
            // "ssm.exe mock" runs on the simulated hardware.
            if (args.Length > 0 && args[0] == "mock")
            {
                hardware = Common.Singleton<HardwareMock>.Instance;
            }
            else
            {
                hardware = Common.Singleton<YDLHardware>.Instance;
            }
            // The flag is checked only between RunLoop calls, so a RunLoop call already in
            // progress finishes before the process exits.
            while (EndProcess == false)
            {
                newPipe.RunLoop();
            }
            newPipe.Destroy();
        }
    }
}
