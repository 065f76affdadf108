/*
 * Adapts the WinUSB Slice6 handling to Ethernet Slice6Air devices. The transport, wrapper, type
 * test, DAS type and empty GUID are replaced with Ethernet Slice6Air counterparts, and the rest is
 * inherited from WinUSBSlice6Handling. QueryInformation reads the protocol version and then runs
 * SetupDASInfo; on failure it falls back to an update-mode placeholder. SetupDASInfo builds the
 * description with WinUSBSlice1_5Handling's static routine instead of the inherited Slice6 one.
 */
using RALMEDEX.DAS.Concepts.Test.Module;
using RALMEDEX.DASLib.Command.SLICE;
using RALMEDEX.DASLib.Communication;
using RALMEDEX.DASLib.Communication.ProtocolLimited;
using RALMEDEX.DASLib.Service;
using RALMEDEX.Utilities.Logging;
using System;
using static RALMEDEX.DASLib.Communication.ProtocolLimited.Commands;
using static RALMEDEX.DASLib.Service.InfoResult;

namespace RALMEDEX.DASLib.DASFactory
{
    internal class EthernetSlice6AirHandling(bool _utilMode) : WinUSBSlice6Handling(_utilMode)
    {
        public override Communication.ICommunication GetICommunication()
        {
            return new RALMEDEX.DASLib.Service.EthernetSlice6Air();
        }
        public override Communication.ICommunication GetICommunication(ConnectedDevice dev)
        {
            // dev.dev must be a ConnectedEthernetSlice6Air; otherwise the as-cast yields null and
            // reading Comm throws.
            return (dev.dev as ConnectedEthernetSlice6Air).Comm;
        }
        public override IConnectedDevice GetIConnectedDevice(ICommunication comm)
        {
            return new ConnectedEthernetSlice6Air(comm as RALMEDEX.DASLib.Service.EthernetSlice6Air);
        }

        /// <summary>
        /// This is a plain method, not an override; comm must be an EthernetSliceDB, or the SDB
        /// wrapper is constructed with null.
        /// </summary>
        public IConnectedDevice GetIConnectedSDBDevice(ICommunication comm)
        {
            return new ConnectedEthernetSDB(comm as RALMEDEX.DASLib.Service.EthernetSliceDB);
        }
        public override bool IsCorrectType(ConnectedDevice dev)
        {
            return dev.dev is ConnectedEthernetSlice6Air;
        }
        public override ConnectedDevice.DASType GetDASType()
        {
            return ConnectedDevice.DASType.ETHERNET_SLICE6AIR;
        }
        public override System.Guid GetGuid()
        {
            return System.Guid.Empty;
        }

        //*==============================================================================
        //** This function will connect to the DAS class, query the firmware version, specific serial number, available guages, etc.
        //**=============================================================================
        public override bool QueryInformation(ConnectedDevice dev)
        {
            // The connect string must be present because it serves as the device handle for the
            // protocol read, the setup and every log entry.
            if (dev == null || dev.dev is null || String.IsNullOrEmpty(dev.dev.ConnectString))
            {
                APILogger.LogString("SliceHandling.QueryInformation: Invalid parameter passed1");
                return false;
            }
            // Only a device whose dasComm is an ICommunication can be queried; anything else is
            // rejected with false and a log line.
            if (!(dev.dev is IConnectedDAS) || !((dev.dev as IConnectedDAS).dasComm is ICommunication) || (dev.dev as IConnectedDAS).dasComm is null)
            {
                APILogger.LogString("SliceHandling.QueryInformation: Invalid parameter passed2");
                return false;
            }
            ICommunication comm = (dev.dev as IConnectedDAS).dasComm as ICommunication;
            String sDeviceHandle = dev.dev.ConnectString;

            try
            {
                APILogger.LogString("SliceHandling.QueryInformation: " + sDeviceHandle);
                // The protocol version is read before SetupDASInfo; an exception from either one
                // goes to the update-mode fallback below.
                ReadProtocolVersion(comm, sDeviceHandle);
                SetupDASInfo(comm, sDeviceHandle);

                return true;
            }
            catch (Exception e)
            {
                try
                {
                    APILogger.LogString("SliceHandling.QueryInformation exception: " + sDeviceHandle);
                    APILogger.LogException(e);

                    // If the device reports update mode, a description with room for 10 modules
                    // and an empty module list is stored, so callers still find DASInfo, and the
                    // query counts as successful.
                    if (IsInUpdateMode(comm, sDeviceHandle))
                    {
                        InfoResult info = new InfoResult
                        {
                            MaxNumberOfModules = 10,
                            Modules = new InfoResult.Module[0]
                        };
                        ((dev.dev as IConnectedDAS).dasComm as RALMEDEX.DASLib.Service.IInformation).DASInfo = info;

                        dev.InUpdateMode = true;
                        return true;
                    }
                    return false;
                }
                catch (Exception e1)
                {
                    // Errors raised by the fallback itself are logged and turned into false.
                    APILogger.LogString("DASFactory.QuerySliceInformation.EX exception: " + dev.dev.ConnectString);
                    APILogger.LogException(e1);
                    return false;
                }
            }
        }

        protected override void SetupDASInfo(ICommunication dev, string name)
        {
            // Replaces the inherited Slice6 setup. In utility mode, failures leave 'UNKNOWN'
            // placeholders; otherwise they are rethrown into QueryInformation's fallback.
            WinUSBSlice1_5Handling.ResetupDASInfo(dev, name, UtilityMode);
        }
    }
}
