/*
 * Fan power state, with -1 kept for Unknown like the other on/off enums.
 */
namespace SelfServiceMachine
{
    enum FanStatus
    {
        Unknown = -1,
        Off = 0,
        On = 1,
    };
}
