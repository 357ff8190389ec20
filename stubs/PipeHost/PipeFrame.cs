// Part of the pipe host stand-in (see Program.cs): the framing of the pipe lanvatix_namedpipe as
// the helpers' PipeStreamString reads and writes it, two bytes of length, high byte first, then
// that many bytes of UTF-8 JSON.
using System.IO;
using System.Text;

namespace PipeHost
{
    static class PipeFrame
    {
        public const string PIPE_NAME = "lanvatix_namedpipe";

        public static void Write(Stream stream, string json)
        {
            byte[] body = Encoding.UTF8.GetBytes(json);
            stream.Write(new byte[] { (byte)(body.Length >> 8), (byte)(body.Length & 255) });
            stream.Write(body);
            stream.Flush();
        }

        /// <summary>
        /// Returns null once the helper has closed its end.
        /// </summary>
        public static string Read(Stream stream)
        {
            try
            {
                byte[] head = new byte[2];
                stream.ReadExactly(head);
                byte[] body = new byte[head[0] * 256 + head[1]];
                stream.ReadExactly(body);
                return Encoding.UTF8.GetString(body);
            }
            catch (EndOfStreamException)
            {
                return null;
            }
        }
    }
}
