/*
 * Ribeye unit requests: the arm status query reuses the SLICE command, and the other two parse the
 * first reply value into a property.
 */
using RALMEDEX.DASLib.Communication;

namespace RALMEDEX.DASLib.Command.Ribeye
{
    /// <summary>
    /// The same request as the SLICE one.
    /// </summary>
    public class QueryArmAndTriggerStatus : SLICE.QueryArmAndTriggerStatus
    {
        /// <summary>
        /// The request line is the runtime class name, which here is also QueryArmAndTriggerStatus,
        /// so the unit receives exactly the SLICE line.
        /// </summary>
        public QueryArmAndTriggerStatus(ICommunication comm) : base(comm) { }
    }

    public class QuerySerialNumber : DASCommand
    {
        public QuerySerialNumber(ICommunication comm) : base(comm) { }

        public string SerialNumber { get; private set; }

        protected override void ReadReply(string[] values)
        {
            SerialNumber = values[0];
        }
    }

    public class QueryNumberOfLEDs : DASCommand
    {
        public QueryNumberOfLEDs(ICommunication comm) : base(comm) { }

        public uint NumberOfLEDs { get; private set; }

        protected override void ReadReply(string[] values)
        {
            // uint.Parse throws on a negative or non-numeric reply.
            NumberOfLEDs = uint.Parse(values[0]);
        }
    }
}
