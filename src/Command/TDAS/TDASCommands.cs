using System.Linq;
using RALMEDEX.DASLib.Communication;

namespace RALMEDEX.DASLib.Command.TDAS
{
    /// <summary>
    /// The modules of the unit: the reply is the count, then index, serial number and firmware
    /// version of each; the indices count from 1.
    /// </summary>
    public class QueryModules : DASCommand
    {
        public QueryModules(ICommunication comm) : base(comm) { }

        public int[] ModuleIndices { get; private set; }
        public string[] SerialNumbers { get; private set; }
        public string[] FirmwareVersions { get; private set; }

        protected override void ReadReply(string[] values)
        {
            var modules = Enumerable.Range(0, int.Parse(values[0]));
            ModuleIndices = modules.Select(i => int.Parse(values[1 + 3 * i])).ToArray();
            SerialNumbers = modules.Select(i => values[2 + 3 * i]).ToArray();
            FirmwareVersions = modules.Select(i => values[3 + 3 * i]).ToArray();
        }
    }

    /// <summary>
    /// The same request as the Ribeye one.
    /// </summary>
    public class QuerySerialNumber : Ribeye.QuerySerialNumber
    {
        public QuerySerialNumber(ICommunication comm) : base(comm) { }
    }

    /// <summary>
    /// The free recording memory of one module, by its place in the module list.
    /// </summary>
    public class QueryMemoryCommand : DASCommand
    {
        public QueryMemoryCommand(ICommunication comm, int timeout) : base(comm, timeout) { }

        public int ModuleIndex { get; set; }
        public ulong AvailableRamBytes { get; private set; }

        protected override string Arguments { get { return ModuleIndex.ToString(); } }

        protected override void ReadReply(string[] values)
        {
            AvailableRamBytes = ulong.Parse(values[0]);
        }
    }
}
