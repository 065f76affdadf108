/*
 * Adapts the generic slice handling to Ethernet Slice2 devices. It creates the EthernetSlice2
 * transport, wraps it in a ConnectedEthernetSlice2, recognises that wrapper type and reports
 * ETHERNET_SLICE2 with an empty GUID. QueryInformation checks the device, reads the protocol
 * version and then builds the DAS description through SetupDASInfo, which hands the work to
 * WinUSBSlice2Handling's static ResetupDASInfo. If that sequence throws but the device reports
 * update mode, a placeholder description with no modules is stored and the query still succeeds.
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
    internal class EthernetSlice2Handling(bool _utilMode) : SliceHandling(_utilMode)
    {
        public override Communication.ICommunication GetICommunication()
        {
            return new RALMEDEX.DASLib.Service.EthernetSlice2();
        }
        public override Communication.ICommunication GetICommunication(ConnectedDevice dev)
        {
            // dev.dev must be a ConnectedEthernetSlice2; for any other type the as-cast yields
            // null and reading Comm throws NullReferenceException.
            return (dev.dev as ConnectedEthernetSlice2).Comm;
        }

        public override IConnectedDevice GetIConnectedDevice(ICommunication comm)
        {
            return new ConnectedEthernetSlice2(comm as RALMEDEX.DASLib.Service.EthernetSlice2);
        }

        /// <summary>
        /// This is a plain method, not an override; comm must be an EthernetSliceDB, otherwise the
        /// wrapper is built with null.
        /// </summary>
        public IConnectedDevice GetIConnectedSDBDevice(ICommunication comm)
        {
            return new ConnectedEthernetSDB(comm as RALMEDEX.DASLib.Service.EthernetSliceDB);
        }

        public override bool IsCorrectType(ConnectedDevice dev)
        {
            return dev.dev is ConnectedEthernetSlice2;
        }

        public override ConnectedDevice.DASType GetDASType()
        {
            return ConnectedDevice.DASType.ETHERNET_SLICE2;
        }

        public override System.Guid GetGuid()
        {
            // Ethernet handlers return Guid.Empty, whereas the WinUSB handlers parse a GUID
            // constant.
            return System.Guid.Empty;
        }

        //*==============================================================================
        //** This function will connect to the DAS class, query the firmware version, specific serial number, available guages, etc.
        //**=============================================================================
        public override bool QueryInformation(ConnectedDevice dev)
        {
            // Rejects a missing device or an empty connect string before any I/O; the connect
            // string is also the handle used in every log line below.
            if (dev == null || dev.dev is null || String.IsNullOrEmpty(dev.dev.ConnectString))
            {
                APILogger.LogString("SliceHandling.QueryInformation: Invalid parameter passed1");
                return false;
            }
            // The device must expose a dasComm that is an ICommunication, because both the
            // protocol read and the setup talk through it.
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

                    // Any failure of the normal path lands here; if the device reports update
                    // mode, a minimal description (room for 10 modules, none listed) replaces the
                    // missing one, InUpdateMode is set and true is returned.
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
                    // A failure while probing update mode or storing the placeholder ends the
                    // query with false instead of propagating.
                    APILogger.LogString("DASFactory.QuerySliceInformation.EX exception: " + dev.dev.ConnectString);
                    APILogger.LogException(e1);
                    return false;
                }
            }
        }

        protected override void SetupDASInfo(ICommunication dev, string name)
        {
            // Delegates to WinUSBSlice2Handling's static routine with this handler's UtilityMode,
            // so the description is built the same way as for WinUSB Slice2 devices.
            WinUSBSlice2Handling.ResetupDASInfo(dev, name, UtilityMode);
        }
    }
}
