/*
 * Connects this process as a client to a local named pipe and turns each JSON message read from it
 * into a call on Program.hardware, replying on the same pipe. Create must run first: it opens the
 * connection, wraps it in PipeStreamString and announces OP_CONNECTED. Each RunLoop call reads one
 * message and hands it to ExeCommand. ExeCommand checks the message's pid, runs the device call on
 * a thread-pool task, and sends back the operation with a status, an error text and, for status
 * queries, a result. OP_DISCONNECTED sets Program.EndProcess instead of replying, and Destroy
 * releases the stream.
 */
using System;
using System.IO.Pipes;
using System.Diagnostics;
using System.Security.Principal;
using System.Collections.Generic;
using System.Threading.Tasks;

using Common;
using Newtonsoft.Json;


namespace SelfServiceMachine
{
    class NamedPipe
    {
        /// <summary>
        /// Name of the pipe the client opens on the local machine ("."). A server must already be
        /// listening under it for Connect to succeed.
        /// </summary>
        const string _NAMEDPIPE = "lanvatix_namedpipe";

        /// <summary>
        /// Null until Create succeeds. RunLoop and ExeCommand use it directly, so Create must come
        /// first.
        /// </summary>
        PipeStreamString m_stream = null;
        
        public NamedPipe()
        {
            
        }

        public void Create()
        {
            // Open Named Pipe connection
            var client = new NamedPipeClientStream(".", _NAMEDPIPE, PipeDirection.InOut, PipeOptions.Asynchronous, TokenImpersonationLevel.None);
            // Connect waits at most 3000 ms. On a timeout or any other failure the client is
            // disposed and the exception is rethrown, leaving m_stream unset.
            try
            {
                client.Connect(3000);
            }
            catch (Exception)
            {
                client.Dispose();
                throw;
            }

            m_stream = new PipeStreamString(client);
            // The first message tells the other side the connection is up. It carries no data.
            m_stream.SendCommand(Operation.OP_CONNECTED, null);
        }

        /// <summary>
        /// Handles at most one message per call and ignores a null or empty read. ExeCommand is
        /// async void, so it returns here at its first await, and the next read can start while an
        /// earlier device call is still running.
        /// </summary>
        public void RunLoop()
        {
            var msg = m_stream.Read();
            if (!string.IsNullOrEmpty(msg))
            {
                ExeCommand(msg);
            }
        }

        /// <summary>
        /// Every replying branch runs its hardware call through Task.Run so the blocking device
        /// methods leave this thread. It awaits the result, copies Status and ErrStr into response,
        /// and sends response back together with the received op.
        /// </summary>
        public async void ExeCommand(string json)
        {
            Logger.Debug("ExeCommand json: " + json);

            Operation op;
            try
            {
                // Malformed JSON is logged and dropped; no reply is sent.
                op = JsonConvert.DeserializeObject<Operation>(json);
            }
            catch (Exception ex)
            {
                Logger.Error("Deserialize JSON Failed: " + ex.Message);
                return;
            }

            // A message carrying another process id is logged and dropped with no reply.
            if (op.pid != Program.Pid)
            {
                Logger.Error("GET WRONG MESSAGE:");
                Logger.Error($"Received PID {op.pid} != " + Program.Pid);
                return;
            }

            // Every reply holds COMMAND_STATUS and COMMAND_ERRSTR. The three status queries also
            // add COMMAND_RESULT.
            Dictionary<string, object> response = new Dictionary<string, object>();

            if (op.opcode == Operation.OP_SSM_INIT)
            {
                // A missing device name key, or one that is not a string, throws inside the task.
                // The await then rethrows it, it is logged, and no reply is sent.
                Dictionary<string, object> initDict = op.data;

             
                var devAsync = Task.Run(() => {
                    string deviceName = (string)initDict[Operation.DEVICE_NAME_KEY];
                    return Program.hardware.InitDevice(deviceName);
                });

                CommandStatusInfo statusInfo;
                try
                {
                    statusInfo = await devAsync;
                }
                catch (Exception ex)
                {
                    Logger.Error("Init Failed: " + ex.Message);
                    return;
                }

                response[Operation.COMMAND_STATUS] = statusInfo.Status;
                response[Operation.COMMAND_ERRSTR] = statusInfo.ErrStr;
                m_stream.SendCommand(op, response);
            }
            else if (op.opcode == Operation.OP_SSM_HMD_UP)
            {
                var devAsync = Task.Run(() => {
                    return Program.hardware.HmdUp();
                });

                CommandStatusInfo statusInfo = await devAsync;

                response[Operation.COMMAND_STATUS] = statusInfo.Status;
                response[Operation.COMMAND_ERRSTR] = statusInfo.ErrStr;
                m_stream.SendCommand(op, response);
            }
            else if (op.opcode == Operation.OP_SSM_HMD_DOWN)
            {
                var devAsync = Task.Run(() => {
                    return Program.hardware.HmdDown();
                });

                CommandStatusInfo statusInfo = await devAsync;

                response[Operation.COMMAND_STATUS] = statusInfo.Status;
                response[Operation.COMMAND_ERRSTR] = statusInfo.ErrStr;
                m_stream.SendCommand(op, response);
            }
            else if (op.opcode == Operation.OP_SSM_HMD_STATUS)
            {
                // The lambda captures status, so the out write made inside the task lands in this
                // local and is read after the await.
                HMDStatus status = HMDStatus.Unknown;
                Dictionary<string, object> result = new Dictionary<string, object>();

                var devAsync = Task.Run(() => {
                    return Program.hardware.GetHmdStatus(out status);
                });

                CommandStatusInfo statusInfo = await devAsync;
                // The enum goes out as its int value under RESULT_STATUS_KEY, nested inside
                // COMMAND_RESULT.
                result[Operation.RESULT_STATUS_KEY] = (int)status;

                response[Operation.COMMAND_STATUS] = statusInfo.Status;
                response[Operation.COMMAND_ERRSTR] = statusInfo.ErrStr;
                response[Operation.COMMAND_RESULT] = result;
                m_stream.SendCommand(op, response);
            }
            else if (op.opcode == Operation.OP_SSM_OPEN_DRAWER)
            {
                var devAsync = Task.Run(() => {
                    return Program.hardware.OpenDrawer();
                });

                CommandStatusInfo statusInfo = await devAsync;

                response[Operation.COMMAND_STATUS] = statusInfo.Status;
                response[Operation.COMMAND_ERRSTR] = statusInfo.ErrStr;
                m_stream.SendCommand(op, response);
            }
            else if (op.opcode == Operation.OP_SSM_DRAWER_STATUS)
            {
                // Same capture pattern as the Hmd status query, applied to the drawer state.
                DrawerStatus status = DrawerStatus.Unknown;
                Dictionary<string, object> result = new Dictionary<string, object>();

                var devAsync = Task.Run(() => {
                    return Program.hardware.GetDrawerStatus(out status);
                });

                CommandStatusInfo statusInfo = await devAsync;
                result[Operation.RESULT_STATUS_KEY] = (int)status;

                response[Operation.COMMAND_STATUS] = statusInfo.Status;
                response[Operation.COMMAND_ERRSTR] = statusInfo.ErrStr;
                response[Operation.COMMAND_RESULT] = result;
                m_stream.SendCommand(op, response);
            }
            else if(op.opcode == Operation.OP_SSM_BODY_ON_STATUS)
            {
                // Same capture pattern again, for the BodyOn state.
                BodyOnStatus status = BodyOnStatus.Unknown;
                Dictionary<string, object> result = new Dictionary<string, object>();

                var devAsync = Task.Run(() => {
                    return Program.hardware.GetBodyOnStatus(out status);
                });

                CommandStatusInfo statusInfo = await devAsync;
                result[Operation.RESULT_STATUS_KEY] = (int)status;

                response[Operation.COMMAND_STATUS] = statusInfo.Status;
                response[Operation.COMMAND_ERRSTR] = statusInfo.ErrStr;
                response[Operation.COMMAND_RESULT] = result;
                m_stream.SendCommand(op, response);
            }
            else if(op.opcode == Operation.OP_SSM_SIMULATE_BODY_ON_OFF)
            {
                var devAsync = Task.Run(() => {
                    // Only the mock can fake a BodyOn change. With any other hardware object, the
                    // reply is Failed with an explanatory message.
                    HardwareMock mock = Program.hardware as HardwareMock;
                    if (mock != null)
                    {
                        return mock.SimulateBodyOn();
                    }
                    return new CommandStatusInfo(CommandStatus.Failed, "Only for Mock hw");
                });

                CommandStatusInfo statusInfo = await devAsync;

                response[Operation.COMMAND_STATUS] = statusInfo.Status;
                response[Operation.COMMAND_ERRSTR] = statusInfo.ErrStr;
                m_stream.SendCommand(op, response);
            }
            else if (op.opcode == Operation.OP_SSM_OPEN_UV)
            {
                var devAsync = Task.Run(() => {
                    return Program.hardware.OpenUV();
                });

                CommandStatusInfo statusInfo = await devAsync;

                response[Operation.COMMAND_STATUS] = statusInfo.Status;
                response[Operation.COMMAND_ERRSTR] = statusInfo.ErrStr;
                m_stream.SendCommand(op, response);
            }
            else if (op.opcode == Operation.OP_SSM_CLOSE_UV)
            {
                var devAsync = Task.Run(() => {
                    return Program.hardware.CloseUV();
                });

                CommandStatusInfo statusInfo = await devAsync;

                response[Operation.COMMAND_STATUS] = statusInfo.Status;
                response[Operation.COMMAND_ERRSTR] = statusInfo.ErrStr;
                m_stream.SendCommand(op, response);
            }
            else if (op.opcode == Operation.OP_SSM_OPEN_FAN)
            {
                var devAsync = Task.Run(() => {
                    return Program.hardware.OpenFan();
                });

                CommandStatusInfo statusInfo = await devAsync;

                response[Operation.COMMAND_STATUS] = statusInfo.Status;
                response[Operation.COMMAND_ERRSTR] = statusInfo.ErrStr;
                m_stream.SendCommand(op, response);
            }
            else if (op.opcode == Operation.OP_SSM_CLOSE_FAN)
            {
                var devAsync = Task.Run(() => {
                    return Program.hardware.CloseFan();
                });

                CommandStatusInfo statusInfo = await devAsync;

                response[Operation.COMMAND_STATUS] = statusInfo.Status;
                response[Operation.COMMAND_ERRSTR] = statusInfo.ErrStr;
                m_stream.SendCommand(op, response);
            }
            else if (op.opcode == Operation.OP_DISCONNECTED)
            {
                // No reply is sent; raising this flag is the only effect here.
                Program.EndProcess = true;
            }
            else
            {
                // An unknown opcode is logged as a warning and gets no reply.
                Common.Logger.Warning("Unknown opcode: " + op.opcode);
            }
        }

        /// <summary>
        /// Does nothing if Create never succeeded, since m_stream is then still null.
        /// </summary>
        public void Destroy()
        {
            if (m_stream != null)
            {
                m_stream.Destroy();
            }
        }
    }
}
