/*
 * Implements the factory handling for WinUSB Slice1_5 devices and holds the static routine that
 * turns a stack-contents query into the library's DAS description; the Ethernet Slice6Air handler
 * also calls that routine. QueryInformation checks the device, reads the protocol version, and
 * then SetupDASInfo forwards to ResetupDASInfo with the handler's UtilityMode. ResetupDASInfo
 * treats entry 0 of the queried arrays as the device itself and each later entry as one module. If
 * the setup throws, utility mode stores 'UNKNOWN' placeholders; otherwise the exception reaches
 * QueryInformation, which falls back to an update-mode description when the device reports that
 * mode.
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
    public class WinUSBSlice1_5Handling(bool _utilMode) : SliceHandling(_utilMode)
    {
        /// <summary>
        /// Parsed into a Guid by GetGuid each time that method is called.
        /// </summary>
        private const String RALMEDEX_SLICE1_5_WINUSB_GUID = "{d80bb9a9-2879-4d40-af1c-794b1e7956e4}";
        private const int QUERY_HARDWARE_CONFIGURATION = 0x86;

        public override Communication.ICommunication GetICommunication()
        {
            return new RALMEDEX.DASLib.Service.WinUSBSlice1_5();
        }
        public override Communication.ICommunication GetICommunication(ConnectedDevice dev)
        {
            // Returns the wrapper's dasComm rather than a Comm property; dev.dev must be a
            // ConnectedWinUSBSlice1_5 or the cast yields null and the access throws.
            return (dev.dev as ConnectedWinUSBSlice1_5).dasComm as RALMEDEX.DASLib.Communication.ICommunication;
        }

        public override IConnectedDevice GetIConnectedDevice(ICommunication comm)
        {
            return new ConnectedWinUSBSlice1_5(comm as RALMEDEX.DASLib.Service.WinUSBSlice1_5);
        }

        public override bool IsCorrectType(ConnectedDevice dev)
        {
            return dev.dev is ConnectedWinUSBSlice1_5;
        }

        public override ConnectedDevice.DASType GetDASType()
        {
            return ConnectedDevice.DASType.WINUSB_SLICE1_5;
        }

        public override Guid GetGuid()
        {
            return new Guid(RALMEDEX_SLICE1_5_WINUSB_GUID);
        }


        //*==============================================================================
        //** This function will connect to the DAS class, query the firmware version, specific serial number, available guages, etc.
        //**=============================================================================
        public override bool QueryInformation(ConnectedDevice dev)
        {
            // Validation comes first so that no command is sent for a null device or an empty
            // connect string.
            if (dev == null || dev.dev is null || String.IsNullOrEmpty(dev.dev.ConnectString))
            {
                APILogger.LogString("SliceHandling.QueryInformation: Invalid parameter passed1");
                return false;
            }
            // The communication object is taken from the IConnectedDAS view of the device, and
            // every command below goes through it.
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
                // The protocol version is read before the setup; an exception from either step
                // skips the return true and goes to the fallback.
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

                    // Outside utility mode, setup errors are rethrown into this block; if the
                    // device then reports update mode, an empty description with room for 10
                    // modules is stored, InUpdateMode is set and true is returned.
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
                    // Errors from the update-mode probe are only logged, and the query reports
                    // false.
                    APILogger.LogString("DASFactory.QuerySliceInformation.EX exception: " + dev.dev.ConnectString);
                    APILogger.LogException(e1);
                    return false;
                }
            }
        }

        protected override void SetupDASInfo(ICommunication dev, string name)
        {
            // Instance entry point to the static routine, passing this handler's UtilityMode.
            ResetupDASInfo(dev, name, UtilityMode);
        }

        /// <summary>
        /// Public WinUSBSlice1_5 method.
        /// </summary>
        /// <param name="dev"></param>
        /// <param name="name"></param>
        public static void ResetupDASInfo(ICommunication dev, string name, bool UtilityMode)
        {
            // das is the same object as dev, viewed through IDASCommunication so that the serial
            // number and the final InfoResult can be stored on it.
            RALMEDEX.DASLib.Service.IDASCommunication das = dev as RALMEDEX.DASLib.Service.IDASCommunication;

            try
            {
                // This command tells us the number of modules and slice types, it also is the last command of the disconnect sequence,
                // this must not be called internally within the disconnect sequence due to a race condition with the MCU.
                QueryStackContents com = new QueryStackContents(dev);
                // After SyncExecute, the query's SerialNumber, FirmwareVersion, SliceType and
                // SliceCount are read below; if the query throws, the rest is skipped and the
                // catch block decides between rethrow and placeholders.
                com.SyncExecute();

                // firmware versions are sent in UNON format by using the following commands
                try
                {
                    // The MSP430 version query runs only when the device supports that command,
                    // and any error from it is swallowed so that it never aborts the setup.
                    if (dev.IsCommandSupported(Commands.QUERY_MSP430_FW_VERSION))
                    {
                        QueryMSP430FirmwareVersion mcufirm = new QueryMSP430FirmwareVersion(dev);
                        mcufirm.SyncExecute();
                    }
                }
                catch (Exception)
                {
                }

                // Index 0 of the query arrays describes the device itself: its firmware and serial
                // become the connection's own values, while the full arrays go into
                // ICommunication_DASInfo.
                dev.FirmwareVersion = com.FirmwareVersion[0];
                das.SerialNumber = com.SerialNumber[0];

                dev.DASInfo = new ICommunication_DASInfo(com.SerialNumber, com.FirmwareVersion);

                // SliceCount includes the device entry, so there are SliceCount - 1 modules at 6
                // bytes each per sample clock. For example, SliceCount 4 gives 3 modules and 18
                // bytes, and SliceCount 1 gives an empty module array.
                InfoResult info = new InfoResult
                {
                    MaxNumberOfModules = 8,
                    NumberOfBytesPerSampleClock = (uint)(6 * (com.SliceCount - 1)),
                    OwningDAS = das,
                    Modules = new InfoResult.Module[(int)com.SliceCount - 1]
                };
                // Module i reads entry i + 1 of each array, skipping the device entry; every
                // module gets 3 channels, Slave and Master modes, and no per-module storage or
                // byte count.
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
                    // Cloned so that each module owns a separate copy of the sample-rate array.
                    module.SupportedSampleRates = (uint[])SamplerateList.Clone();

                    // type of module
                    Int16 type = Convert.ToInt16(com.SliceType.ToArray()[i + 1]);
                    // IsProgrammable defaults to false and only type 0x02 sets it. For example, a
                    // type value of 2 gives a Standard, programmable module, 1 gives Normal, and
                    // any other value logs a warning and is treated as Normal.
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

                    // Assigned directly, not cloned like the sample-rate array.
                    module.SampleRate2AAFrequency = Samplerate2AAFilterDict;

                    info.Modules[i] = module;
                }

                ((RALMEDEX.DASLib.Service.IInformation)das).DASInfo = info;
            }
            catch (Exception x)
            {
                // Each setup failure is logged first; outside utility mode it is then rethrown
                // with throw;, which keeps the original stack trace for QueryInformation's
                // fallback.
                APILogger.LogString("SliceHandling.SetupDASInfo exception: " + name);
                APILogger.LogException(x);

                if (!UtilityMode)
                    throw;

                // Utility mode continues with placeholders; the serial is set before the arrays
                // are built, so both single-element arrays hold 'UNKNOWN'.
                dev.FirmwareVersion = "UNKNOWN";
                das.SerialNumber = "UNKNOWN";

                dev.DASInfo = new ICommunication_DASInfo();
                dev.DASInfo.SerialNumbers = new string[] { das.SerialNumber };
                dev.DASInfo.FirmwareVersions = new string[] { dev.FirmwareVersion };

                // The placeholder description lists no modules and has zero bytes per sample clock
                // and zero storage, but keeps room for 8 modules and the owning DAS.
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
