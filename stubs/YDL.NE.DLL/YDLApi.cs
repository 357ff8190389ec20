// Stand-in for the kiosk's device library (YDL.NE.DLL), which is the maker's and not part of this
// project. It keeps a simulated device in static state so that ssm.exe can run without the kiosk:
// only the calls that YDLHardware makes, each returning 1 for success and 0 for failure.
using System;

namespace YDL.NE.DLL
{
    public static class YDLApi
    {
        // Lift states as the device reports them: 0 Down, 1 Up, 2 Moving.
        const int LIFT_DOWN = 0;
        const int LIFT_UP = 1;
        const int LIFT_MOVING = 2;
        static readonly TimeSpan LIFT_TRAVEL = TimeSpan.FromSeconds(1);

        static readonly object sync = new object();
        static bool opened = false;
        static string lastError = "";
        static int liftTarget = LIFT_DOWN;
        static DateTime liftArrival = DateTime.MinValue;
        static int cabinet = 0;
        static readonly int sense = 0; // nobody stands at the kiosk
        static bool uv = false;
        static bool fan = false;

        static int Fail(string err)
        {
            lastError = err;
            return 0;
        }

        public static int Init(string name)
        {
            lock (sync)
            {
                if (string.IsNullOrEmpty(name))
                {
                    return Fail("Init failed: no device name given");
                }
                opened = true;
                return 1;
            }
        }

        public static int GetLastError(ref string err)
        {
            lock (sync)
            {
                err = lastError;
                return 1;
            }
        }

        public static int GetLiftState(ref int state)
        {
            lock (sync)
            {
                if (!opened) return Fail("Device not opened");
                state = DateTime.UtcNow < liftArrival ? LIFT_MOVING : liftTarget;
                return 1;
            }
        }

        static int MoveLift(int target)
        {
            lock (sync)
            {
                if (!opened) return Fail("Device not opened");
                if (liftTarget != target)
                {
                    liftTarget = target;
                    liftArrival = DateTime.UtcNow + LIFT_TRAVEL;
                }
                return 1;
            }
        }

        public static int LiftUp() => MoveLift(LIFT_UP);
        public static int LiftDown() => MoveLift(LIFT_DOWN);

        public static int GetCabinetStatus(ref int state)
        {
            lock (sync)
            {
                if (!opened) return Fail("Device not opened");
                state = cabinet;
                return 1;
            }
        }

        public static int OpenCabinet()
        {
            lock (sync)
            {
                if (!opened) return Fail("Device not opened");
                cabinet = 1;
                return 1;
            }
        }

        public static int GetSenseStatus(ref int state)
        {
            lock (sync)
            {
                if (!opened) return Fail("Device not opened");
                state = sense;
                return 1;
            }
        }

        static int Switch(ref bool device, bool on)
        {
            lock (sync)
            {
                if (!opened) return Fail("Device not opened");
                device = on;
                return 1;
            }
        }

        public static int OpenUV() => Switch(ref uv, true);
        public static int CloseUV() => Switch(ref uv, false);
        public static int OpenFan() => Switch(ref fan, true);
        public static int CloseFan() => Switch(ref fan, false);
    }
}
