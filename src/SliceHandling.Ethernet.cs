/*
 * Supplies the factory pieces for plain Ethernet Slice devices: a new EthernetSlice transport, its
 * ConnectedEthernetSlice wrapper, the matching type test, ETHERNET_SLICE as the DAS type and an
 * empty GUID. Querying and DAS setup are not overridden here, so they come from SliceHandling.
 */
using RALMEDEX.DAS.Concepts.Test.Module;
using RALMEDEX.DASLib.Command.SLICE;
using RALMEDEX.DASLib.Communication;
using RALMEDEX.DASLib.Communication.ProtocolLimited;
using RALMEDEX.Utilities.Logging;
using static RALMEDEX.DASLib.Communication.ProtocolLimited.Commands;
using static RALMEDEX.DASLib.Service.InfoResult;

namespace RALMEDEX.DASLib.DASFactory
{
    internal class EthernetSliceHandling(bool _utilMode) : SliceHandling(_utilMode)
    {
        public override Communication.ICommunication GetICommunication()
        {
            return new RALMEDEX.DASLib.Service.EthernetSlice();
        }
        public override Communication.ICommunication GetICommunication(ConnectedDevice dev)
        {
            // Assumes dev.dev is a ConnectedEthernetSlice, as IsCorrectType tests; otherwise the
            // cast yields null and the Comm access throws.
            return (dev.dev as ConnectedEthernetSlice).Comm;
        }

        public override IConnectedDevice GetIConnectedDevice(ICommunication comm)
        {
            return new ConnectedEthernetSlice(comm as RALMEDEX.DASLib.Service.EthernetSlice);
        }

        /// <summary>
        /// comm must be an EthernetSliceDB for the SDB wrapper to receive a non-null transport.
        /// </summary>
        public IConnectedDevice GetIConnectedSDBDevice(ICommunication comm)
        {
            return new ConnectedEthernetSDB(comm as RALMEDEX.DASLib.Service.EthernetSliceDB);
        }

        public override bool IsCorrectType(ConnectedDevice dev)
        {
            return dev.dev is ConnectedEthernetSlice;
        }

        public override ConnectedDevice.DASType GetDASType()
        {
            return ConnectedDevice.DASType.ETHERNET_SLICE;
        }

        public override System.Guid GetGuid()
        {
            return System.Guid.Empty;
        }
    }
}
