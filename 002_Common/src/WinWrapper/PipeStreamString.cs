/*
 * Frames strings over a named pipe client stream: each message is a two-byte big-endian length
 * followed by that many UTF-8 bytes. SendCommand builds an Operation envelope stamped with this
 * process's id, serialises it with Json.NET and writes it as one frame; Read returns the text of
 * the next frame, or null on failure.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Text;
using Common;
using Newtonsoft.Json;

namespace WinWrapper
{
    public class PipeStreamString
    {
        protected NamedPipeClientStream m_namedStream;
        private Queue m_bufferQueue = new Queue();
        public string WriteBuffer { get; private set; }

        public PipeStreamString(NamedPipeClientStream namedStream)
        {
            this.m_namedStream = namedStream;
        }

        public string Read()
        {
            if (!m_namedStream.CanRead) return null;

            string ret = null;
            try
            {
                // Any exception while reading, such as a broken pipe, is swallowed and reported as
                // null.
                ret = ReadString();
            }
            catch(Exception)
            {

            }

            return ret;
        }

        private string ReadString()
        {
            // High byte first: bytes 0x01 0x2C give 1*256 + 44 = 300. ReadByte returns -1 at end
            // of stream, so a pipe closed before the first byte makes len negative.
            int len = m_namedStream.ReadByte() * 256;
            len += m_namedStream.ReadByte();
            if (len < 0) // 主进程已关闭管道
            {
                WinMain.EndProcess = true;
                return null;
            }

            var inBuffer = new byte[len];
            // ReadExactly keeps reading until len bytes have arrived, since one pipe read may
            // return only part of a message.
            m_namedStream.ReadExactly(inBuffer, 0, len);

            return Encoding.UTF8.GetString(inBuffer);
        }

        private int WriteString(string outString)
        {
            byte[] outBuffer = Encoding.UTF8.GetBytes(outString);
            int len = outBuffer.Length;

            // Two length bytes can express at most 65,535, so the frame length is capped there.
            if (len > UInt16.MaxValue)
            {
                len = UInt16.MaxValue;
            }

            m_namedStream.WriteByte((byte)(len / 256));
            m_namedStream.WriteByte((byte)(len & 255));
            m_namedStream.Write(outBuffer, 0, len);
            m_namedStream.Flush();

            return outBuffer.Length + 2;
        }

        /// <summary>
        /// Copies opcode and opid from the message being answered and always stamps this process's
        /// id; a null data becomes an empty dictionary, so the JSON always carries an object.
        /// </summary>
        public void SendCommand(Operation receivedOp, Dictionary<string, object> data = null) {
            if (data == null) {
                data = new Dictionary<string, object>();
            }
            var op = new Operation()
            {
                opcode = receivedOp.opcode,
                opid = receivedOp.opid,
                data = data,
                pid = WinMain.Pid,
            };

            var json = JsonConvert.SerializeObject(op);
            WriteString(json);
        }

        public void SendCommand(string opcode, Dictionary<string, object> data = null) {
            var receivedOp = new Operation();
            receivedOp.opcode = opcode;
            SendCommand(receivedOp, data);
        }
    }
}
