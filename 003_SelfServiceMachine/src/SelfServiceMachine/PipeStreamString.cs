/*
 * Sends and receives JSON over a named-pipe client stream, one message at a time. Each message is
 * a two-byte big-endian length followed by that many UTF-8 bytes. Read returns one decoded
 * message, or null after logging any exception. End of stream sets Program.EndProcess, which stops
 * the main loop. SendCommand builds a reply Operation, serializes it and writes it while holding a
 * lock on this instance, so two sends cannot interleave their bytes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Runtime.CompilerServices;
using System.Text;

namespace SelfServiceMachine
{
    public class PipeStreamString
    {
        public string WriteBuffer { get; private set; } = null;
        private Queue m_bufferQueue = new Queue();
        protected NamedPipeClientStream m_namedStream = null;

        public PipeStreamString(NamedPipeClientStream namedStream)
        {
            m_namedStream = namedStream;
        }

        // 读取 m_namedStream 中发送的Json数据
        public string Read()
        {
            // A stream that cannot read gives null, the same as a caught exception, and leaves
            // EndProcess unchanged.
            if (m_namedStream.CanRead)
            {
                string returnData = null;
                try
                {
                    returnData = this.ReadString();
                }
                catch (System.Exception ex)
                {
                    Common.Logger.Error(ex.Message);
                }
                return returnData;
            }
            return null;
        }

        private string ReadString()
        {
            // Two bytes give the length high byte first, e.g. 0x01 0x2C means 300. At end of
            // stream ReadByte returns -1, which gives a negative length: the main application has
            // closed the pipe, so the program ends.
            int length = this.m_namedStream.ReadByte() * 256;
            length += this.m_namedStream.ReadByte();
            if (length < 0)
            {
                Program.EndProcess = true;
                return null;
            }

            byte[] messageBytes = new byte[length];
            // A message may arrive in several pieces, so the read goes on until all of it is in.
            this.m_namedStream.ReadExactly(messageBytes, 0, length);
            // A zero length decodes to an empty string, not null.
            return Encoding.UTF8.GetString(messageBytes);
        }

        // 将字符串带长度前缀写入 m_namedStream
        private int WriteString(string outString)
        {
            byte[] outBuffer = Encoding.UTF8.GetBytes(outString);
            int len = outBuffer.Length;
            // An encoding longer than 65535 bytes is cut to that many, and the prefix states the
            // count actually written.
            if (len > UInt16.MaxValue)
            {
                len = UInt16.MaxValue;
            }

            // The high byte goes first to match ReadString, so 1000 is sent as 0x03 then 0xE8.
            this.m_namedStream.WriteByte((byte)(len / 256));
            this.m_namedStream.WriteByte((byte)(len & 255));
            this.m_namedStream.Write(outBuffer, 0, len);
            this.m_namedStream.Flush();

            return outBuffer.Length + 2;
        }

        // 要发送的命令
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void SendCommand(Operation receivedOp, Dictionary<string, object> data = null)
        {
            // Null data becomes an empty dictionary, so the JSON carries an empty object instead
            // of null.
            if (data == null)
            {
                data = new Dictionary<string, object>();
            }
            Operation op = new Operation();
            op.data = data;
            // Copying opcode and opid from the received operation ties this reply to that request;
            // pid is the id Main stored.
            op.pid = Program.Pid;
            op.opcode = receivedOp.opcode;
            op.opid = receivedOp.opid;

            // 序列化成 Json
            string sendOutput = Newtonsoft.Json.JsonConvert.SerializeObject(op);

            Common.Logger.Debug("SendCommand(before write): " + sendOutput);
            // A write exception is logged but not rethrown, and the second debug line prints in
            // both cases.
            try
            {
                WriteString(sendOutput); // 将Json发送到管道流
            }
            catch (Exception ex)
            {
                Common.Logger.Error(ex.Message);
            }
            Common.Logger.Debug("SendCommand(after write): " + sendOutput);
        }

        /// <summary>
        /// Only the opcode is set, so the JSON's opid is null.
        /// </summary>
        public void SendCommand(string opcode, Dictionary<string, object> data = null)
        {
            Operation op = new Operation();
            op.opcode = opcode;
            SendCommand(op, data);
        }

        public void Destroy()
        {
            if (m_namedStream != null)
            {
                m_namedStream.Close();
            }
        }
    }
}
