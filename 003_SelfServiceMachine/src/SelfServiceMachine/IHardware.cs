/*
 * Contract for the machine's devices: each command returns a CommandStatusInfo, and each status
 * query hands its reading back through an out parameter. At startup Program chooses HardwareMock
 * or YDLHardware as the implementation.
 */
namespace SelfServiceMachine
{
    interface IHardware
    {
        void DumpStatus();

        CommandStatusInfo InitDevice(string name);

        // HMD
        CommandStatusInfo HmdUp();
        CommandStatusInfo HmdDown();
        CommandStatusInfo GetHmdStatus(out HMDStatus status);

        // Drawer
        CommandStatusInfo OpenDrawer();
        CommandStatusInfo GetDrawerStatus(out DrawerStatus status);

        // UV
        CommandStatusInfo OpenUV();
        CommandStatusInfo CloseUV();

        // Fan of UV
        CommandStatusInfo OpenFan();
        CommandStatusInfo CloseFan();

        // BodyOn
        CommandStatusInfo GetBodyOnStatus(out BodyOnStatus status);
    };
}
