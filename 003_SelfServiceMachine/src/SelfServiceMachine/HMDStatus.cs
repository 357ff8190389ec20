/*
 * Out value of IHardware.GetHmdStatus; besides the two end positions it has Moving (2).
 */
namespace SelfServiceMachine
{
    enum HMDStatus
    {
        Unknown = -1,
        Down = 0,
        Up = 1,
        Moving = 2,
    };
}
