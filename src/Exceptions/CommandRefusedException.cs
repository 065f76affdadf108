using System;

namespace RALMEDEX.DASLib.Exceptions
{
    /// <summary>
    /// A unit answered a request with NAK; the message holds the unit's status name.
    /// </summary>
    public class CommandRefusedException : Exception
    {
        public CommandRefusedException(string message) : base(message)
        {
        }
    }
}
