/*
 * Implements the factory handling for WinUSB TSRAIR devices: it creates the WinUSBTSRAIR transport
 * and its ConnectedWinUSBTSRAIR wrapper, recognises that wrapper and parses its GUID constant.
 * QueryInformation reads the protocol version, builds the DAS description and then asks the
 * connection for its first-use date, whose failure is only logged. SetupDASInfo runs
 * ResetupDASInfo and then ReadCalDates on the same connection. On errors the query falls back to
 * an update-mode description, like the other slice handlers, but logs socket errors by message
 * only.
 */
using RALMEDEX.DAS.Concepts.Test.Module;
using RALMEDEX.DASLib.Command.SLICE;
using RALMEDEX.DASLib.Communication;
using RALMEDEX.DASLib.Communication.ProtocolLimited;
using RALMEDEX.DASLib.Service;
using RALMEDEX.Utilities.Logging;
using System;
using System.Net.Sockets;
using static RALMEDEX.DASLib.Communication.ProtocolLimited.Commands;
using static RALMEDEX.DASLib.Service.InfoResult;

namespace RALMEDEX.DASLib.DASFactory
{
    public partial class WinUSBTsrAirHandling(bool _utilMode) : SliceHandling(_utilMode)
    {
        private const String RALMEDEX_TSRAIR_WINUSB_GUID = "{ce2ed31a-2b65-4bae-826b-caf5e3120649}";
        private const int QUERY_HARDWARE_CONFIGURATION = 0x86;

        public override Communication.ICommunication GetICommunication()
        {
            return new RALMEDEX.DASLib.Service.WinUSBTSRAIR();
        }
        public override Communication.ICommunication GetICommunication(ConnectedDevice dev)
        {
            // dev.dev must be a ConnectedWinUSBTSRAIR; otherwise the cast yields null and reading
            // dasComm throws.
            return (dev.dev as ConnectedWinUSBTSRAIR).dasComm as RALMEDEX.DASLib.Communication.ICommunication;
        }

        public override IConnectedDevice GetIConnectedDevice(ICommunication comm)
        {
            return new ConnectedWinUSBTSRAIR(comm as RALMEDEX.DASLib.Service.WinUSBTSRAIR);
        }

        public override bool IsCorrectType(ConnectedDevice dev)
        {
            return dev.dev is ConnectedWinUSBTSRAIR;
        }

        public override ConnectedDevice.DASType GetDASType()
        {
            return ConnectedDevice.DASType.WINUSB_TSRAIR;
        }

        public override Guid GetGuid()
        {
            return new Guid(RALMEDEX_TSRAIR_WINUSB_GUID);
        }

        //*==============================================================================
        //** This function will connect to the DAS class, query the firmware version, specific serial number, available guages, etc.
        //**=============================================================================
        public override bool QueryInformation(ConnectedDevice dev)
        {
            // Fails with false for a null device or an empty connect string, which is the handle
            // used for every call and log entry below.
            if (dev == null || dev.dev is null || String.IsNullOrEmpty(dev.dev.ConnectString))
            {
                APILogger.LogString("SliceHandling.QueryInformation: Invalid parameter passed1");
                return false;
            }
            if (!(dev.dev is IConnectedDAS) || !((dev.dev as IConnectedDAS).dasComm is ICommunication) || (dev.dev as IConnectedDAS).dasComm is null)
            {
                APILogger.LogString("SliceHandling.QueryInformation: Invalid parameter passed2");
                return false;
            }
            ICommunication comm = (dev.dev as IConnectedDAS).dasComm as ICommunication;
            String sDeviceHandle = dev.dev.ConnectString;

            try
            {
                // No start-of-query line is logged here; the protocol version and setup must both
                // succeed before the first-use date is read.
                ReadProtocolVersion(comm, sDeviceHandle);
                SetupDASInfo(comm, sDeviceHandle);

                try
                {
                    // set first use date if not set
                    IConnectedDAS ConnectedDevice = (dev.dev as IConnectedDAS);
                    if ((ConnectedDevice != null))
                    {
                        // Failures reading the first-use date are logged and ignored, so they
                        // never turn a successful setup into a failed query; the ?. operator skips
                        // the call when dasComm is null.
                        ConnectedDevice.dasComm?.ReadFirstUseDate();
                    }
                }
                catch (Exception ex)
                {
                    APILogger.Log(ex);
                }
                return true;
            }
            catch (Exception e)
            {
                try
                {
                    // Socket errors are logged as one line with method, connection and message;
                    // every other exception is logged in full.
                    if (e is SocketException)
                    {
                        APILogger.LogString($"{APILogger.GetCurrentMethod()} Connection:{sDeviceHandle} Message:{e.Message}");
                    }
                    else
                    {
                        APILogger.LogException(e);
                    }

                    // If the device reports update mode, an empty description with room for 10
                    // modules is stored, InUpdateMode is set and the query succeeds anyway.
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
                catch(Exception e1)
                {
                    // Errors raised while checking update mode are logged and end the query with
                    // false.
                    APILogger.LogString("DASFactory.QuerySliceInformation.EX exception: " + dev.dev.ConnectString);
                    APILogger.LogException(e1);
                    return false;
                }
            }
        }

        protected override void SetupDASInfo(ICommunication dev, string name)
        {
            // ReadCalDates runs only after ResetupDASInfo returns; if the setup throws,
            // calibration dates are not read and the exception reaches QueryInformation.
            ResetupDASInfo(dev, name, UtilityMode);
            ReadCalDates(dev);
        }

        /// <summary>
        /// Static, so a single value is shared by every WinUSBTsrAirHandling instance; it starts at
        /// -1.
        /// </summary>
        private static int _hardwareRevision = -1;
    }
}
