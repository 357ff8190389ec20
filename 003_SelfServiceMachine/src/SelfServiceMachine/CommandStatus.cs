/*
 * Outcome inside CommandStatusInfo; no member is zero, so default(CommandStatus) matches neither
 * name.
 */
namespace SelfServiceMachine
{
    enum CommandStatus
    {
        OK = 1,
        Failed = -1,
    };
}
