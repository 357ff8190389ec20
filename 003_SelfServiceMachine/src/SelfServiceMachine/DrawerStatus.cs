/*
 * Out value of IHardware.GetDrawerStatus, with -1 kept for Unknown.
 */
namespace SelfServiceMachine
{
    enum DrawerStatus
    {
        Unknown = -1,
        Close = 0,
        Open = 1,
    };
}
