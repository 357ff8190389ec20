/*
 * Out value of IHardware.GetBodyOnStatus, with -1 kept for Unknown.
 */
namespace SelfServiceMachine
{
    enum BodyOnStatus
    {
        Unknown = -1,
        Off = 0,
        On = 1,
    };
}
