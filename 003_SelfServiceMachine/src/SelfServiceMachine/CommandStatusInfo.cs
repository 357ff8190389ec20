/*
 * Result returned by every IHardware command: an outcome plus error text, both public fields that
 * stay writable after construction.
 */
using System;

namespace SelfServiceMachine
{
    class CommandStatusInfo
    {
        public CommandStatus Status;
        public String ErrStr;
        public CommandStatusInfo(CommandStatus Status, String ErrStr)
        {
            this.Status = Status;
            this.ErrStr = ErrStr;
        }
    }
}
