/*
 * Message shapes for the pipe protocol: Operation is the JSON envelope with an opcode, a request
 * id that replies carry back, a data dictionary and the sender's process id. StartDown,
 * ProgressDown and CompleteDown hold the key names used inside data for start, progress and
 * complete messages.
 */
using System.Collections.Generic;

namespace WinWrapper
{
    public class Operation
    {
        public const string OP_CONNECTED = "connected";
        public const string OP_DOWNLOAD_START = "download_start";
        public const string OP_DOWNLOAD_PAUSE = "download_pause";
        public const string OP_DOWNLOAD_RESUME = "download_resume";
        public const string OP_DOWNLOAD_PROGRESS = "download_progress";
        public const string OP_DOWNLOAD_COMPLETE = "download_complete";

        public string opcode;
        public string opid;
        public Dictionary<string, object> data;
        /// <summary>
        /// Defaults to -1, so an envelope without a pid never matches a real process id.
        /// </summary>
        public int pid = -1;
    }

    class StartDown
    {
        public const string downloadUrl = "downloadUrl";
        public const string destination = "destination";
        public const string size = "size";
    }

    class ProgressDown
    {
        public const string byteWritten = "byteWritten";
        public const string interruptReason = "interruptReason";
    }

    class CompleteDown
    {
        public const string result = "result";
    }
}
