/*
 * Drives the real machine through the static YDLApi calls. It offers the same command set and
 * state properties as the in-memory mock, but backs them with hardware reads. A YDLApi call
 * reports success by returning 1; on any other result the method fetches the GetLastError text
 * into a Failed result. InitDevice must succeed first: it opens the device, switches UV and Fan
 * off, raises the Hmd, then reads lift, drawer and BodyOn state. Hmd moves and the startup wait
 * poll the lift state every 200 ms until the target is reached, all under the instance lock taken
 * by the synchronized public methods, so other commands wait until the move finishes.
 */
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;

using YDL.NE.DLL;
using Common;

namespace SelfServiceMachine
{
    /// <summary>
    /// One shared instance comes from Singleton&lt;YDLHardware&gt;. The properties cache the last
    /// value read from, or commanded to, the hardware.
    /// </summary>
    internal class YDLHardware : Singleton<YDLHardware>, IHardware
    {
        const string TAG = "YDLHardware";

        /// <summary>
        /// Stays false if YDLApi.Init fails, so InitDevice can be retried.
        /// </summary>
        public bool HasInit { get; set; } = false;
        /// <summary>
        /// All states are Unknown until InitDevice. Hmd is also rewritten during every move.
        /// </summary>
        public HMDStatus  Hmd    { get; set; } = HMDStatus.Unknown;
        public DrawerStatus Drawer { get; set; } = DrawerStatus.Unknown;
        public UVStatus   UV     { get; set; } = UVStatus.Unknown;
        public FanStatus  Fan    { get; set; } = FanStatus.Unknown;

        public BodyOnStatus BodyOn { get; set; } = BodyOnStatus.Unknown;

        // Hmd moving direction
        private bool isMovingUp { get; set; } = false;

        /// <summary>
        /// Same report format as the mock, logged under this class's tag.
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
        /// Reports Static unless Hmd is Moving, in which case isMovingUp picks Up or Down.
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
        /// Called only from InitDevice, right after YDLApi.Init succeeds and while its lock is
        /// held. UV and Fan are switched off first, with their return codes ignored, so the
        /// hardware matches the Off values InitDevice stores afterwards.
        /// </summary>
        private void Reset_l()
        {
            YDLApi.CloseUV();
            YDLApi.CloseFan();
            int waitTimes = 0;
            Logger.Debug($"[{TAG}] Try to get Hmd Initial State");
            // Polls every 200 ms until a read returns 1 and reports a state other than Moving, so
            // a lift still travelling at startup is waited out. The loop has no other exit.
            // waitTimes only feeds the log: 5 means four failed polls, about 800 ms of sleeping.
            while (true) // wait until ok
            {
                waitTimes++;

                int status = 0;
                if (YDLApi.GetLiftState(ref status) == 1 && status != (int)HMDStatus.Moving)
                {
                    Hmd = (HMDStatus)status;
                    break;
                }
                Thread.Sleep(200);
            }

            Logger.Debug($"[{TAG}] End Hmd Initial State: {waitTimes}...");

            // Always ends with the Hmd raised, whatever state was just read. DoHmdUp_l sends
            // LiftUp even when the lift is already Up, and returns on the first poll that reads
            // Up.
            DoHmdUp_l();
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public CommandStatusInfo InitDevice(string name)
        {
            // Later calls skip all device work and just dump the state and return OK.
            if (!HasInit)
            {
                Logger.Debug($"[{TAG}] InitDevice: {name}");

                // HasInit is set before Reset_l runs, and stays set even though Reset_l may block
                // for a long time.
                if (YDLApi.Init(name) == 1)
                {
                    HasInit = true;

                    Reset_l();
                }
                else
                {
                    // err starts null and GetLastError fills it. HasInit stays false, so the next
                    // InitDevice tries again.
                    string err = null;
                    YDLApi.GetLastError(ref err);
                    return new CommandStatusInfo(CommandStatus.Failed, err);
                }

                // The return codes of these reads are not checked. status is set to Unknown (-1)
                // before each read, so a read that fails leaves that state Unknown.
                int status = (int)HMDStatus.Unknown;
                YDLApi.GetLiftState(ref status);
                Hmd = (HMDStatus)status;

                status = (int)DrawerStatus.Unknown;
                YDLApi.GetCabinetStatus(ref status);
                Drawer = (DrawerStatus)status;

                status = (int)BodyOnStatus.Unknown;
                YDLApi.GetSenseStatus(ref status);
                BodyOn = (BodyOnStatus)status;
                
                // UV and Fan are not read back; Off is taken from the closes done in Reset_l.
                Fan = FanStatus.Off;
                UV = UVStatus.Off;
            }

            DumpStatus();
            return new CommandStatusInfo(CommandStatus.OK, "");
        }


        /// <summary>
        /// Used by Reset_l and HmdUp, both of which already hold the lock. Hmd is marked Moving
        /// upward right after LiftUp, with the LiftUp return code unchecked. The loop then polls
        /// every 200 ms and leaves only when the lift reads Up.
        /// </summary>
        private void DoHmdUp_l()
        {
            YDLApi.LiftUp();
            Hmd = HMDStatus.Moving;
            isMovingUp = true;
            int waitTimes = 0;
            
            int status = 0;
            Logger.Debug($"[{TAG}] Begin Hmd moving up...");
            while (true) // wait until ok
            {
                waitTimes++;
                if (YDLApi.GetLiftState(ref status) == 1 && status == (int)HMDStatus.Up)
                {
                    Hmd = HMDStatus.Up;
                    break;
                }

                Thread.Sleep(200);
            }

            Logger.Debug($"[{TAG}] End Hmd moving up: {waitTimes}...");
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public CommandStatusInfo HmdUp()
        {
            if (!HasInit)
            {
                return new CommandStatusInfo(CommandStatus.Failed, "Not Initialized");
            }

            // Same decision table as the mock: a move already going up is OK, a move going down is
            // Failed, and an Hmd already Up returns OK without touching the hardware.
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
                if (Hmd == HMDStatus.Up)
                {
                    Logger.Debug($"[{TAG}] Hmd is already in UP Status");
                }
                else
                {
                    // Blocks the caller until the lift reports Up.
                    DoHmdUp_l();
                }

                return new CommandStatusInfo(CommandStatus.OK, "");
            }
        }

        /// <summary>
        /// Mirror of DoHmdUp_l: it sends LiftDown, marks Moving with isMovingUp false, and polls
        /// until the lift reads Down.
        /// </summary>
        private void DoHmdDown_l()
        {
            YDLApi.LiftDown();
            Hmd = HMDStatus.Moving;
            isMovingUp = false;
            int waitTimes = 0;

            int status = 0;
            Logger.Debug($"[{TAG}] Begin Hmd moving down...");
            while (true) // wait until ok
            {
                waitTimes++;
                if (YDLApi.GetLiftState(ref status) == 1 && status == (int)HMDStatus.Down)
                {
                    Hmd = HMDStatus.Down;
                    break;
                }

                Thread.Sleep(200);
            }

            Logger.Debug($"[{TAG}] End Hmd moving down: {waitTimes}...");
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public CommandStatusInfo HmdDown()
        {
            if (!HasInit)
            {
                return new CommandStatusInfo(CommandStatus.Failed, "Not Initialized");
            }

            // Mirror of HmdUp: a move already going down is OK, a move going up is Failed, and an
            // Hmd already Down returns OK at once.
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
                    DoHmdDown_l();
                }

                return new CommandStatusInfo(CommandStatus.OK, "");
            }
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public CommandStatusInfo GetHmdStatus(out HMDStatus status)
        {
            // Returns the cached Hmd without a hardware read. The value changes only through
            // InitDevice and the moves.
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

            // Drawer is refreshed from the hardware before the decision. The read's return code is
            // not checked, so a failed read stores the cast of the starting 0.
            int status = 0;
            YDLApi.GetCabinetStatus(ref status);
            Drawer = (DrawerStatus)status;

            if (Drawer == DrawerStatus.Open)
            {
                return new CommandStatusInfo(CommandStatus.OK, "");
            }

            // Once OpenCabinet returns 1, Drawer is set Open after 200 ms without being read back.
            // A later GetDrawerStatus replaces it with the hardware value.
            if (YDLApi.OpenCabinet() == 1)
            {
                Thread.Sleep(200);
                Drawer = DrawerStatus.Open;
                return new CommandStatusInfo(CommandStatus.OK, "");
            }
            else
            {
                string err = null;
                YDLApi.GetLastError(ref err);
                return new CommandStatusInfo(CommandStatus.Failed, err);
            }
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public CommandStatusInfo GetDrawerStatus(out DrawerStatus status)
        {
            // Before init, the cached value comes back with Failed. After init, each call reads
            // the cabinet status and updates the cache, unlike the mock, which only returns its
            // stored value.
            status = Drawer;

            if (!HasInit)
            {
                return new CommandStatusInfo(CommandStatus.Failed, "Not Initialized");
            }

            int tmp = 0;
            YDLApi.GetCabinetStatus(ref tmp);
            Drawer = (DrawerStatus)tmp;
            status = Drawer;
            return new CommandStatusInfo(CommandStatus.OK, "");
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public CommandStatusInfo GetBodyOnStatus(out BodyOnStatus status)
        {
            status = BodyOn;
            if (!HasInit)
            {
                return new CommandStatusInfo(CommandStatus.Failed, "Not Initialized");
            }

            // Same as GetDrawerStatus: a fresh GetSenseStatus read replaces the cached BodyOn,
            // with its return code unchecked.
            int tmp = 0;
            YDLApi.GetSenseStatus(ref tmp);
            BodyOn = (BodyOnStatus)tmp;
            status = BodyOn;
            return new CommandStatusInfo(CommandStatus.OK, "");
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public CommandStatusInfo OpenUV()
        {
            if (!HasInit)
            {
                return new CommandStatusInfo(CommandStatus.Failed, "Not Initialized");
            }

            // Only the cached value decides, so a repeat request returns OK without a hardware
            // call. On success the state changes after a 100 ms pause.
            if (UV == UVStatus.On)
            {
                return new CommandStatusInfo(CommandStatus.OK, "");
            }

            if (YDLApi.OpenUV() == 1)
            {
                Thread.Sleep(100);
                UV = UVStatus.On;
                return new CommandStatusInfo(CommandStatus.OK, "");
            }
            else
            {
                string err = null;
                YDLApi.GetLastError(ref err);
                return new CommandStatusInfo(CommandStatus.Failed, err);
            }
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public CommandStatusInfo CloseUV()
        {
            if (!HasInit)
            {
                return new CommandStatusInfo(CommandStatus.Failed, "Not Initialized");
            }

            // Mirror of OpenUV: the cached value decides, and a successful close sets Off after
            // 100 ms.
            if (UV == UVStatus.Off)
            {
                return new CommandStatusInfo(CommandStatus.OK, "");
            }

            if (YDLApi.CloseUV() == 1)
            {
                Thread.Sleep(100);
                UV = UVStatus.Off;
                return new CommandStatusInfo(CommandStatus.OK, "");
            }
            else
            {
                string err = null;
                YDLApi.GetLastError(ref err);
                return new CommandStatusInfo(CommandStatus.Failed, err);
            }
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public CommandStatusInfo OpenFan()
        {
            if (!HasInit)
            {
                return new CommandStatusInfo(CommandStatus.Failed, "Not Initialized");
            }

            // Same cached-state check and 100 ms pause as OpenUV, applied to the fan.
            if (Fan == FanStatus.On)
            {
                return new CommandStatusInfo(CommandStatus.OK, "");
            }

            if (YDLApi.OpenFan() == 1)
            {
                Thread.Sleep(100);
                Fan = FanStatus.On;
                return new CommandStatusInfo(CommandStatus.OK, "");
            }
            else
            {
                string err = null;
                YDLApi.GetLastError(ref err);
                return new CommandStatusInfo(CommandStatus.Failed, err);
            }
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public CommandStatusInfo CloseFan()
        {
            if (!HasInit)
            {
                return new CommandStatusInfo(CommandStatus.Failed, "Not Initialized");
            }

            // Mirror of OpenFan: the cached Off short-circuits, and a successful close sets Off
            // after 100 ms.
            if (Fan == FanStatus.Off)
            {
                return new CommandStatusInfo(CommandStatus.OK, "");
            }

            if (YDLApi.CloseFan() == 1)
            {
                Thread.Sleep(100);
                Fan = FanStatus.Off;
                return new CommandStatusInfo(CommandStatus.OK, "");
            }
            else
            {
                string err = null;
                YDLApi.GetLastError(ref err);
                return new CommandStatusInfo(CommandStatus.Failed, err);
            }
        }
    }
}
