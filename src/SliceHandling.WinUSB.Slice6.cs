/*
 * Implements the factory handling for WinUSB Slice6 devices and holds a static routine that builds
 * the DAS description from a stack-contents query. EthernetSlice6AirHandling derives from this
 * class but replaces its setup step. QueryInformation validates the device, reads the protocol
 * version, then SetupDASInfo calls ResetupDASInfo with the handler's UtilityMode. In the
 * description, array entry 0 belongs to the device and each further entry to one module. Setup
 * errors are rethrown unless in utility mode, and QueryInformation then falls back to an
 * update-mode placeholder if the device reports that mode.
 */
using RALMEDEX.DAS.Concepts.Test.Module;
using RALMEDEX.DASLib.Command.SLICE;
using RALMEDEX.DASLib.Communication;
using RALMEDEX.DASLib.Communication.ProtocolLimited;
using RALMEDEX.DASLib.Service;
using RALMEDEX.Utilities.Logging;
using System;
using System.Linq;
using static RALMEDEX.DASLib.Communication.ProtocolLimited.Commands;
using static RALMEDEX.DASLib.Service.InfoResult;

namespace RALMEDEX.DASLib.DASFactory
{
    public class WinUSBSlice6Handling(bool _utilMode) : SliceHandling(_utilMode)
    {
        /// <summary>
        /// GetGuid parses this constant into a Guid on every call.
        /// </summary>
        private const String RALMEDEX_SLICE6_WINUSB_GUID = "{d80bb9a9-2879-4d40-af1c-DONTUSE956e4}";
        private const int QUERY_HARDWARE_CONFIGURATION = 0x86;

        public override Communication.ICommunication GetICommunication()
        {
            return new RALMEDEX.DASLib.Service.WinUSBSlice6();
        }
        public override Communication.ICommunication GetICommunication(ConnectedDevice dev)
        {
            // Reads dasComm from the ConnectedWinUSBSlice6 wrapper; any other wrapper type makes
            // the cast null and the access throws.
            return (dev.dev as ConnectedWinUSBSlice6).dasComm as RALMEDEX.DASLib.Communication.ICommunication;
        }

        public override IConnectedDevice GetIConnectedDevice(ICommunication comm)
        {
            return new ConnectedWinUSBSlice6(comm as RALMEDEX.DASLib.Service.WinUSBSlice6);
        }

        public override bool IsCorrectType(ConnectedDevice dev)
        {
            return dev.dev is ConnectedWinUSBSlice6;
        }

        public override ConnectedDevice.DASType GetDASType()
        {
            return ConnectedDevice.DASType.WINUSB_SLICE6;
        }

        public override Guid GetGuid()
        {
            return new Guid(RALMEDEX_SLICE6_WINUSB_GUID);
        }

        //*==============================================================================
        //** This function will connect to the DAS class, query the firmware version, specific serial number, available guages, etc.
        //**=============================================================================
        public override bool QueryInformation(ConnectedDevice dev)
        {
            // A null device or an empty connect string fails fast with false, before any
            // communication.
            if (dev == null || dev.dev is null || String.IsNullOrEmpty(dev.dev.ConnectString))
            {
                APILogger.LogString("SliceHandling.QueryInformation: Invalid parameter passed1");
                return false;
            }
            // Requires an IConnectedDAS whose dasComm implements ICommunication, the object used
            // by every later call.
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
                // Reads the protocol version before building the description; both steps share one
                // try block, so either failure leads to the update-mode check.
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

                    // When the device answers as being in update mode, an empty description
                    // (MaxNumberOfModules 10) is stored on dasComm and the device is flagged, so
                    // the query still returns true.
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
                    // Errors from the update-mode check end the query with false after logging.
                    APILogger.LogString("DASFactory.QuerySliceInformation.EX exception: " + dev.dev.ConnectString);
                    APILogger.LogException(e1);
                    return false;
                }
            }
        }

        protected override void SetupDASInfo(ICommunication dev, string name)
        {
            // Forwards to the static routine with this handler's UtilityMode;
            // EthernetSlice6AirHandling overrides this method with the Slice1_5 routine.
            ResetupDASInfo(dev, name, UtilityMode);
        }

        /// <summary>
        /// Public WinUSBSlice6 method.
        /// </summary>
        /// <param name="dev"></param>
        /// <param name="name"></param>
        public static void ResetupDASInfo(ICommunication dev, string name, bool UtilityMode)
        {
            // The same connection seen as IDASCommunication, used to store the serial number and,
            // at the end, the InfoResult.
            RALMEDEX.DASLib.Service.IDASCommunication das = dev as RALMEDEX.DASLib.Service.IDASCommunication;

            try
            {
                // This command tells us the number of modules and slice types, it also is the last command of the disconnect sequence,
                // this must not be called internally within the disconnect sequence due to a race condition with the MCU.
                QueryStackContents com = new QueryStackContents(dev);
                // Once SyncExecute returns, the query's serial, firmware, slice-type and
                // slice-count values feed the rest of the method; an exception here goes directly
                // to the catch block.
                com.SyncExecute();

                // firmware versions are sent in UNON format by using the following commands
                try
                {
                    // Runs only if the device supports the MSP430 version command; errors are
                    // swallowed so the optional query never stops the setup.
                    if (dev.IsCommandSupported(Commands.QUERY_MSP430_FW_VERSION))
                    {
                        QueryMSP430FirmwareVersion mcufirm = new QueryMSP430FirmwareVersion(dev);
                        mcufirm.SyncExecute();
                    }
                }
                catch (Exception)
                {
                }

                // Entry 0 is the device itself and supplies the connection's firmware version and
                // serial number; ICommunication_DASInfo receives all entries.
                dev.FirmwareVersion = com.FirmwareVersion[0];
                das.SerialNumber = com.SerialNumber[0];

                dev.DASInfo = new ICommunication_DASInfo(com.SerialNumber, com.FirmwareVersion);

                // Module count and byte size both derive from SliceCount - 1, at 6 bytes per
                // module per sample clock. For example, SliceCount 3 yields 2 modules and 12
                // bytes, and SliceCount 1 yields no modules.
                InfoResult info = new InfoResult
                {
                    MaxNumberOfModules = 8,
                    NumberOfBytesPerSampleClock = (uint)(6 * (com.SliceCount - 1)),
                    OwningDAS = das,
                    Modules = new InfoResult.Module[(int)com.SliceCount - 1]
                };
                // Entry i + 1 of each queried array belongs to module i, because entry 0 is the
                // device; modules are fixed at 3 channels with Slave and Master modes.
                for (int i = 0; i < com.SliceCount - 1; i++)
                {
                    InfoResult.Module module = new InfoResult.Module();
                    module.ModuleArrayIndex = i;
                    module.OwningInfoResult = info;
                    module.MaxEventStorageSpaceInBytes = null;
                    module.NumberOfBytesPerSampleClock = null;
                    module.NumberOfChannels = 3;
                    module.SerialNumber = com.SerialNumber[i + 1];
                    module.FirmwareVersion = com.FirmwareVersion[i + 1];
                    module.SupportedModes = new RecordingMode[] { RecordingMode.Slave, RecordingMode.Master };
                    // Each module receives its own clone of the sample-rate array rather than a
                    // shared reference.
                    module.SupportedSampleRates = (uint[])SamplerateList.Clone();

                    // type of module
                    Int16 type = Convert.ToInt16(com.SliceType.ToArray()[i + 1]);
                    // Only type 0x02 marks a module programmable and Standard; type 0x01 and any
                    // unknown value map to Normal. For example, a type of 5 logs a warning and
                    // becomes Normal.
                    module.IsProgrammable = false;
                    switch (type)
                    {
                        case 0x01:    // normal
                            module.TypeOfModule = InfoResult.Module.ModuleType.Normal;
                            break;
                        case 0x02:// programmable
                            module.TypeOfModule = InfoResult.Module.ModuleType.Standard;
                            module.IsProgrammable = true;
                            break;
                        default:
                            // could be a new module type that we have no idea of!
                            APILogger.Log("WARNING! unknown slice module type: " + type.ToString());
                            module.TypeOfModule = InfoResult.Module.ModuleType.Normal;
                            break;
                    }

                    // Not cloned, unlike the sample-rate array above.
                    module.SampleRate2AAFrequency = Samplerate2AAFilterDict;

                    info.Modules[i] = module;
                }

                ((RALMEDEX.DASLib.Service.IInformation)das).DASInfo = info;
            }
            catch (Exception x)
            {
                // The failure is logged before deciding: outside utility mode throw; rethrows it
                // with its stack trace intact.
                APILogger.LogString("SliceHandling.SetupDASInfo exception: " + name);
                APILogger.LogException(x);

                if (!UtilityMode)
                    throw;

                // In utility mode, both identity values become 'UNKNOWN', and the one-element
                // arrays below copy them, so they also hold 'UNKNOWN'.
                dev.FirmwareVersion = "UNKNOWN";
                das.SerialNumber = "UNKNOWN";

                dev.DASInfo = new ICommunication_DASInfo();
                dev.DASInfo.SerialNumbers = new string[] { das.SerialNumber };
                dev.DASInfo.FirmwareVersions = new string[] { dev.FirmwareVersion };

                // The fallback description has no modules, zero sample-clock bytes and zero
                // storage, but still names the owning DAS and allows 8 modules.
                InfoResult cSliceInfo = new InfoResult
                {
                    MaxNumberOfModules = 8,
                    NumberOfBytesPerSampleClock = 0,
                    MaxEventStorageSpaceInBytes = 0,
                    OwningDAS = das,
                    Modules = new InfoResult.Module[0]
                };

                ((RALMEDEX.DASLib.Service.IInformation)das).DASInfo = cSliceInfo;
            }
        }


    }
}
