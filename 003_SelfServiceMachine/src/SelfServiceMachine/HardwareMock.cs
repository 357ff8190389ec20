/*
 * Simulates the machine's devices in memory so the program can run without real hardware, holding
 * Hmd, Drawer, BodyOn, UV and Fan as status properties. InitDevice must run first; until then
 * every command returns Failed with "Not Initialized", though the status getters still hand back
 * the current value. Hmd moves and drawer opening block the calling thread for a fixed time to
 * imitate travel, while UV and Fan switch at once. Every device method is synchronized on the one
 * shared instance, so calls run one at a time and a call made during a simulated move waits until
 * it ends. SimulateBodyOn, found only here, flips the BodyOn state.
 */
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;

using Common;

namespace SelfServiceMachine
{
    /// <summary>
    /// One shared instance comes from Singleton&lt;HardwareMock&gt;. State changes only through the
    /// synchronized methods below or through the public setters.
    /// </summary>
    internal class HardwareMock : Common.Singleton<HardwareMock>, IHardware
    {
        const string TAG = "HardwareMock";

        /// <summary>
        /// InitDevice sets this once and nothing here clears it, so a second InitDevice does not
        /// reset the other states.
        /// </summary>
        public bool HasInit { get; set; } = false;
        /// <summary>
        /// All states start Unknown. The first InitDevice moves them to known values: Hmd Up,
        /// Drawer Close, BodyOn, UV and Fan Off.
        /// </summary>
        public HMDStatus  Hmd    { get; set; } = HMDStatus.Unknown;
        public DrawerStatus Drawer { get; set; } = DrawerStatus.Unknown;
        public UVStatus   UV     { get; set; } = UVStatus.Unknown;
        public FanStatus  Fan    { get; set; } = FanStatus.Unknown;
        // Hmd moving direction
        private bool isMovingUp { get; set; } = false;

        /// <summary>
        /// Changed only by the first InitDevice, which sets it Off, and by SimulateBodyOn, which
        /// flips it.
        /// </summary>
        public BodyOnStatus BodyOn { get; set; } = BodyOnStatus.Unknown;

        /// <summary>
        /// Builds one tab-indented report of every state and writes it as a single debug entry.
        /// InitDevice calls it on every call.
        /// </summary>
        public void DumpStatus()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("Hardware Status:\n");
            sb.Append(string.Format("\tHasInit: {0}\n", HasInit));
            sb.Append(string.Format("\tHmd    : {0}, MovingDir: {1}\n", Hmd.ToString(), MovingDir()));
            sb.Append(string.Format("\tDrawer : {0}\n", Drawer.ToString()));
            sb.Append(string.Format("\tBodyOn : {0}\n", BodyOn.ToString()));
            sb.Append(string.Format("\tUV     : {0}\n", UV.ToString()));
            sb.Append(string.Format("\tFan    : {0}\n", Fan.ToString()));
            Logger.Debug($"[{TAG}] " + sb);
        }

        /// <summary>
        /// The direction only counts while Hmd is Moving. Otherwise this reports Static, even
        /// though isMovingUp keeps its last value.
        /// </summary>
        private string MovingDir()
        {
            if (Hmd != HMDStatus.Moving)
            {
                return "Static";
            }
            else
            {
                return isMovingUp ? "Up" : "Down";
            }
        }

        /// <summary>
        /// Synchronized locks on this instance for the whole call, like every device method in this
        /// class.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public CommandStatusInfo InitDevice(string name)
        {
            // Only the first call sets up the states. Later calls go straight to the dump and
            // return OK without touching the current values. For example, after HmdDown a repeated
            // InitDevice leaves Hmd Down.
            if (!HasInit)
            {
                Logger.Debug($"{TAG} InitDevice:" + name);

                HasInit = true;

                Hmd = HMDStatus.Up;
                Drawer = DrawerStatus.Close;
                BodyOn = BodyOnStatus.Off;
                Fan = FanStatus.Off;
                UV = UVStatus.Off;
            }

            DumpStatus();
            return new CommandStatusInfo(CommandStatus.OK, "");
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public CommandStatusInfo HmdUp()
        {
            if (!HasInit)
            {
                return new CommandStatusInfo(CommandStatus.Failed, "Not Initialized");
            }

            // A move already going the requested way counts as success. A move going the other way
            // fails, so a move is never reversed midway.
            if (Hmd == HMDStatus.Moving)
            {
                if (isMovingUp)
                {
                    Logger.Debug($"[{TAG}] Hmd is already moving up");
                    return new CommandStatusInfo(CommandStatus.OK, "");
                }
                else
                {
                    string errstr = $"[{TAG}] Hmd is moving downward and couldn't up";
                    Logger.Debug(errstr);
                    return new CommandStatusInfo(CommandStatus.Failed, errstr);
                }
            }
            else
            {
                // Already Up returns OK with no wait.
                if (Hmd == HMDStatus.Up)
                {
                    Logger.Debug($"[{TAG}] Hmd is already in UP status");
                }
                else
                {
                    // Hmd reads Moving with isMovingUp true through the 3 second sleep, then
                    // becomes Up. The lock is held throughout, so other device calls on this
                    // instance wait the full 3 seconds.
                    Hmd = HMDStatus.Moving;
                    isMovingUp = true;
                    Thread.Sleep(3000);
                    Hmd = HMDStatus.Up;
                }

                return new CommandStatusInfo(CommandStatus.OK, "");
            }
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public CommandStatusInfo HmdDown()
        {
            if (!HasInit)
            {
                return new CommandStatusInfo(CommandStatus.Failed, "Not Initialized");
            }

            // Mirror of HmdUp with the directions swapped: a move already going down is OK, a move
            // going up is Failed.
            if (Hmd == HMDStatus.Moving)
            {
                if (isMovingUp)
                {
                    string errstr = $"[{TAG}] Hmd is moving up and couldn't down";
                    Logger.Debug(errstr);
                    return new CommandStatusInfo(CommandStatus.Failed, errstr);
                }
                else
                {
                    Logger.Debug($"[{TAG}] Hmd is already moving downward");
                    return new CommandStatusInfo(CommandStatus.OK, "");
                }
            }
            else
            {
                if (Hmd == HMDStatus.Down)
                {
                    Logger.Debug($"[{TAG}] Hmd is already in DOWN Status");
                }
                else
                {
                    // Same 3 second simulated travel as HmdUp, ending in Down.
                    Hmd = HMDStatus.Moving;
                    isMovingUp = false;
                    Thread.Sleep(3000);
                    Hmd = HMDStatus.Down;
                }

                return new CommandStatusInfo(CommandStatus.OK, "");
            }
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public CommandStatusInfo GetHmdStatus(out HMDStatus status)
        {
            // status is assigned before the init check, so callers get the current value even on
            // the Failed path; before InitDevice that value is Unknown.
            status = Hmd;

            if (!HasInit)
            {
                return new CommandStatusInfo(CommandStatus.Failed, "Not Initialized");
            }

            return new CommandStatusInfo(CommandStatus.OK, "");
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public CommandStatusInfo OpenDrawer()
        {
            if (!HasInit)
            {
                return new CommandStatusInfo(CommandStatus.Failed, "Not Initialized");
            }

            // Already Open returns OK at once; otherwise Drawer becomes Open after a 1 second
            // delay. Apart from the public setter, nothing in this class sets Drawer back from
            // Open.
            if (Drawer == DrawerStatus.Open)
            {
                return new CommandStatusInfo(CommandStatus.OK, "");
            }

            Thread.Sleep(1000);
            Drawer = DrawerStatus.Open;
            return new CommandStatusInfo(CommandStatus.OK, "");
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public CommandStatusInfo GetDrawerStatus(out DrawerStatus status)
        {
            status = Drawer;

            if (!HasInit)
            {
                return new CommandStatusInfo(CommandStatus.Failed, "Not Initialized");
            }

            return new CommandStatusInfo(CommandStatus.OK, "");
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public CommandStatusInfo GetBodyOnStatus(out BodyOnStatus status)
        {
            // Same ordering as GetHmdStatus: the out value is filled even when the call fails.
            status = BodyOn;
            if (!HasInit)
            {
                return new CommandStatusInfo(CommandStatus.Failed, "Not Initialized");
            }

            return new CommandStatusInfo(CommandStatus.OK, "");
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public CommandStatusInfo OpenUV()
        {
            if (!HasInit)
            {
                return new CommandStatusInfo(CommandStatus.Failed, "Not Initialized");
            }

            // UV changes at once with no delay. Asking for the state it already has returns OK and
            // changes nothing.
            if (UV == UVStatus.On)
            {
                return new CommandStatusInfo(CommandStatus.OK, "");
            }
            else
            {
                UV = UVStatus.On;
                return new CommandStatusInfo(CommandStatus.OK, "");
            }
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public CommandStatusInfo CloseUV()
        {
            if (!HasInit)
            {
                return new CommandStatusInfo(CommandStatus.Failed, "Not Initialized");
            }

            if (UV == UVStatus.Off)
            {
                return new CommandStatusInfo(CommandStatus.OK, "");
            }
            else
            {
                UV = UVStatus.Off;
                return new CommandStatusInfo(CommandStatus.OK, "");
            }
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public CommandStatusInfo OpenFan()
        {
            if (!HasInit)
            {
                return new CommandStatusInfo(CommandStatus.Failed, "Not Initialized");
            }

            // Same pattern as UV: there is no delay, and a repeated request is a no-op that
            // returns OK.
            if (Fan == FanStatus.On)
            {
                return new CommandStatusInfo(CommandStatus.OK, "");
            }
            else
            {
                Fan = FanStatus.On;
                return new CommandStatusInfo(CommandStatus.OK, "");
            }
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public CommandStatusInfo CloseFan()
        {
            if (!HasInit)
            {
                return new CommandStatusInfo(CommandStatus.Failed, "Not Initialized");
            }

            if (Fan == FanStatus.Off)
            {
                return new CommandStatusInfo(CommandStatus.OK, "");
            }
            else
            {
                Fan = FanStatus.Off;
                return new CommandStatusInfo(CommandStatus.OK, "");
            }
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public CommandStatusInfo SimulateBodyOn()
        {
            // An Unknown BodyOn is treated as not initialized. InitDevice sets it Off, so the
            // first call after init turns it On, the next Off, and so on.
            if (!HasInit || BodyOn == BodyOnStatus.Unknown)
            {
                return new CommandStatusInfo(CommandStatus.Failed, "Not Initialized");
            }
            else
            {
                if (BodyOn == BodyOnStatus.On)
                {
                    BodyOn = BodyOnStatus.Off;
                }
                else
                {
                    BodyOn = BodyOnStatus.On;
                }

                return new CommandStatusInfo(CommandStatus.OK, "");
            }
        }

    }
}
