/*
 * Message passed both ways over the pipe and turned into JSON by PipeStreamString.SendCommand. A
 * reply copies opcode and opid from the request it answers and sets pid to this process's id.
 * Results travel in data under the key names defined here. Newtonsoft serializes only the four
 * instance fields, not the static or const members.
 */
using System.Collections.Generic;

namespace SelfServiceMachine
{
    // 客户端和服务端之间交互的数据
    public class Operation
    {
        /// <summary>
        /// These two are compile-time constants and the rest are static readonly, so only these two
        /// can serve as switch case labels.
        /// </summary>
        public const string OP_CONNECTED = "connected";
        public const string OP_DISCONNECTED = "disconnected";

        public static readonly string OP_SSM_INIT = "ssm_init";
        public static readonly string OP_SSM_HMD_UP = "ssm_hmd_up";
        public static readonly string OP_SSM_HMD_DOWN = "ssm_hmd_down";
        public static readonly string OP_SSM_HMD_STATUS = "ssm_hmd_status";
        public static readonly string OP_SSM_OPEN_DRAWER = "ssm_open_drawer";
        public static readonly string OP_SSM_DRAWER_STATUS = "ssm_drawer_status";
        public static readonly string OP_SSM_OPEN_UV = "ssm_open_uv";
        public static readonly string OP_SSM_CLOSE_UV = "ssm_close_uv";
        public static readonly string OP_SSM_OPEN_FAN = "ssm_open_fan";
        public static readonly string OP_SSM_CLOSE_FAN = "ssm_close_fan";
        public static readonly string OP_SSM_BODY_ON_STATUS = "ssm_body_on_status";
        public static readonly string OP_SSM_SIMULATE_BODY_ON_OFF = "ssm_simulate_body_on_off";

        public static readonly string COMMAND_STATUS = "status";
        public static readonly string COMMAND_ERRSTR = "errstr"; // 具体失败信息，成功时为空
        public static readonly string COMMAND_RESULT = "result"; // 命令直线结果，如status:1则为result.status
        /// <summary>
        /// Holds the same text as COMMAND_STATUS; the two names cover the top-level key and the key
        /// inside the result object.
        /// </summary>
        public static readonly string RESULT_STATUS_KEY = "status";

        public static readonly string DEVICE_NAME_KEY = "device_name";

        // 客户端的进程Id
        public int pid = -1;

        // 操作码
        public string opcode = null;

        // 当前操作的Id
        public string opid = null;

        // 方法要传递的数据
        public Dictionary<string, object> data = null;
    }
}
