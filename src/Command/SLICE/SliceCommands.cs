/*
 * Request classes for one unit family, each built on DASCommand. The attribute queries inherit key
 * formatting and the raw first reply value. The other commands parse a flag, a number or a
 * structured reply into typed properties after SyncExecute. Timeouts of 0 fall through to the
 * communication's own default.
 */
using System;
using System.Linq;
using RALMEDEX.DASLib.Command.SLICE.AttributeTypes;
using RALMEDEX.DASLib.Communication;

namespace RALMEDEX.DASLib.Command.SLICE
{
    public class QueryArmAttribute : QueryAttribute<ArmAndEventAttributes>
    {
        public QueryArmAttribute(ICommunication comm) : base(comm) { }
    }

    public class QuerySystemAttribute : QueryAttribute<SystemAttributes>
    {
        public QuerySystemAttribute(ICommunication comm) : base(comm) { }
        /// <summary>
        /// A timeout of 0 or less lets Exchange wait its 5000 ms default instead.
        /// </summary>
        public QuerySystemAttribute(ICommunication comm, int timeout) : base(comm, timeout) { }
    }

    public class QuerySystemAttributeSLICE6DB : QueryAttribute<SystemAttributesSLICE6DB>
    {
        public QuerySystemAttributeSLICE6DB(ICommunication comm) : base(comm) { }
    }

    public class QuerySystemAttributeSLICEPRODB : QueryAttribute<SystemAttributesSLICEPRODB>
    {
        public QuerySystemAttributeSLICEPRODB(ICommunication comm) : base(comm) { }
    }

    /// <summary>
    /// An attribute of one module of the stack; the modules count from 1.
    /// </summary>
    public class QuerySystemAttribute_Bridge : QueryAttribute<SystemAttributes_Bridge>
    {
        public QuerySystemAttribute_Bridge(ICommunication comm) : base(comm) { }

        public byte DeviceID { get; set; }

        /// <summary>
        /// The module number comes before the key: DeviceID 2 gives "QuerySystemAttribute_Bridge 2
        /// SenseCalDate".
        /// </summary>
        protected override string Arguments { get { return DeviceID + " " + Key; } }
    }

    public class QueryProtocolVersion : DASCommand
    {
        public QueryProtocolVersion(ICommunication comm) : base(comm) { }

        public int Version { get; private set; }

        protected override void ReadReply(string[] values)
        {
            Version = int.Parse(values[0]);
        }
    }

    public class QueryInFirmwareUpdateMode : DASCommand
    {
        public QueryInFirmwareUpdateMode(ICommunication comm) : base(comm) { }

        public bool InUpdateMode { get; private set; }

        protected override void ReadReply(string[] values)
        {
            // Only the exact reply "1" counts as true; "0", "true" or anything else reads as
            // false.
            InUpdateMode = ReadFlag(values[0]);
        }
    }

    public class QueryArmAndTriggerStatus : DASCommand
    {
        public QueryArmAndTriggerStatus(ICommunication comm) : base(comm) { }

        public bool IsArmed { get; private set; }

        protected override void ReadReply(string[] values)
        {
            IsArmed = ReadFlag(values[0]);
        }
    }

    public class QueryMSP430FirmwareVersion : DASCommand
    {
        public QueryMSP430FirmwareVersion(ICommunication comm) : base(comm) { }
    }

    /// <summary>
    /// The units of the stack, the base unit first: the reply is the count, then serial number,
    /// firmware version and type of each.
    /// </summary>
    public class QueryStackContents : DASCommand
    {
        public QueryStackContents(ICommunication comm) : base(comm) { }

        public int SliceCount { get; private set; }
        public string[] SerialNumber { get; private set; }
        public string[] FirmwareVersion { get; private set; }
        public byte[] SliceType { get; private set; }

        protected override void ReadReply(string[] values)
        {
            // Example: values "2 A17 1.4 3 B22 1.5 4" give SliceCount 2, serial numbers [A17,
            // B22], firmware [1.4, 1.5] and types [3, 4]. A reply shorter than 1 + 3 × count
            // throws an IndexOutOfRangeException.
            SliceCount = int.Parse(values[0]);
            SerialNumber = Enumerable.Range(0, SliceCount).Select(i => values[1 + 3 * i]).ToArray();
            FirmwareVersion = Enumerable.Range(0, SliceCount).Select(i => values[2 + 3 * i]).ToArray();
            // byte.Parse throws on a type above 255 or on a non-numeric value.
            SliceType = Enumerable.Range(0, SliceCount).Select(i => byte.Parse(values[3 + 3 * i])).ToArray();
        }
    }

    /// <summary>
    /// The hardware of one module of the stack; the modules count from 1.
    /// </summary>
    public class QueryHardwareConfiguration : DASCommand
    {
        /// <summary>
        /// The reply is matched against these member names or their numbers, so reordering the
        /// members changes how numeric replies are read.
        /// </summary>
        public enum Types
        {
            Unknown,
            DSCMIM,
            SignalConditioner,
            RemoteSignalConditioner,
            MIM
        }

        private readonly int _deviceIndex;

        public QueryHardwareConfiguration(ICommunication comm, int deviceIndex) : base(comm)
        {
            _deviceIndex = deviceIndex;
        }

        public Types HardwareType { get; private set; }

        /// <summary>
        /// The module number is the whole argument: index 1 sends "QueryHardwareConfiguration 1".
        /// </summary>
        protected override string Arguments { get { return _deviceIndex.ToString(); } }

        protected override void ReadReply(string[] values)
        {
            // Enum.Parse accepts a name or a number; a number with no member, such as "9", still
            // parses to an unnamed Types value, and an unknown name throws an ArgumentException.
            HardwareType = (Types)Enum.Parse(typeof(Types), values[0]);
        }
    }
}
