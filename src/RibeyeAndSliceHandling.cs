/*
 * Builds the device descriptions for Ribeye and SLICE data acquisition devices, each handler
 * implementing IDeviceSetup. Each handler supplies factory methods (a new communication object, a
 * connected-device wrapper, a type check, the DAS type and a GUID) plus QueryInformation, which
 * sends commands over the device's ICommunication and fills an InfoResult and an
 * ICommunication_DASInfo. For SLICE devices the protocol version is read first, then SetupDASInfo
 * queries the stack; the Slice2 handler routes SetupDASInfo to the static ResetupDASInfo, which
 * builds one module entry per slice. When querying fails, the handler asks whether the device is
 * in firmware update mode; if it is, it installs an empty module list and sets the device's
 * InUpdateMode flag. UtilityMode decides whether some failures are rethrown or replaced by
 * fallback values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RALMEDEX.DASLib.Communication;
using RALMEDEX.DASLib.Service;

using RALMEDEX.DAS.Concepts;
using RALMEDEX.DASLib.Configuration;

using RALMEDEX.Utilities.Logging;
using RALMEDEX.DASLib.Communication.ProtocolLimited;

namespace RALMEDEX.DASLib.DASFactory
{
    /// <summary>
    /// Handles Ethernet Ribeye devices; QueryInformation reports a fixed module layout, and only
    /// the serial number and LED count come from the device.
    /// </summary>
    internal class RibeyeHandling: IDeviceSetup
    {
        readonly bool UtilityMode;
        public RibeyeHandling(bool _utilMode)
        {
            this.UtilityMode = _utilMode;
        }
        /// <summary>
        /// The anti-aliasing filter frequency is the sample rate divided by this value; for
        /// example, a rate of 10000 maps to 2000.
        /// </summary>
        private static readonly float AAFilterDivider = 5;
        /// <summary>
        /// Maps each sample rate to its anti-aliasing frequency. The same dictionary instance is
        /// assigned to every Ribeye module, so changing it would change all of them.
        /// </summary>
        private static readonly Dictionary<uint, float> Samplerate2AAFilterDict = new Dictionary<uint, float>
        {
            { 500, 500/AAFilterDivider },
            { 1000, 1000/AAFilterDivider },
            { 2500, 2500/AAFilterDivider },
            { 5000, 5000/AAFilterDivider },
            { 10000, 10000/AAFilterDivider },
            { 20000, 20000/AAFilterDivider },
            { 25000, 25000/AAFilterDivider },
            { 50000, 50000/AAFilterDivider },
            { 100000, 100000/AAFilterDivider },
        };

        /// <summary>
        /// Returns false without touching the device when the connection is not an IConnectedDAS or
        /// its dasComm is not an ICommunication. Otherwise it fills both the communication-level
        /// info (serials and firmware) and the InfoResult, and returns true.
        /// </summary>
        public bool QueryInformation(ConnectedDevice dev)
        {
            if (!(dev.dev is IConnectedDAS))
            {
                return false;
            }

            IDASCommunication csdev = (dev.dev as IConnectedDAS).dasComm;

            if (!(csdev is ICommunication))
            {
                return false;
            }
            ICommunication comm = csdev as ICommunication;

            try
            {
                InfoResult info = new InfoResult();
                // The Ribeye reports a module limit of 10, but the module array is sized from the
                // queried LED count, which can be larger (18 when armed).
                info.MaxNumberOfModules = 10;

                // The protocol version is fixed to 1 before any Ribeye command is sent over this
                // connection.
                comm.ProtocolVersion = 1;

                string serial;
                uint modCount;

                // The arm status query is retried once if the first attempt throws; a second
                // failure falls through to the outer catch and the update-mode fallback.
                RALMEDEX.DASLib.Command.Ribeye.QueryArmAndTriggerStatus cmdStatus = new Command.Ribeye.QueryArmAndTriggerStatus(comm);
                try
                {
                    cmdStatus.SyncExecute();
                }
                catch { cmdStatus.SyncExecute(); }
                // When the device is armed, the serial number and LED count are not queried; the
                // serial "Ribeye" and 18 modules are used instead.
                if (cmdStatus.IsArmed)
                {
                    serial = "Ribeye";
                    modCount = 18;
                }
                else
                {

                    RALMEDEX.DASLib.Command.Ribeye.QuerySerialNumber cmdSn = new Command.Ribeye.QuerySerialNumber(comm);
                    cmdSn.SyncExecute();
                    serial = cmdSn.SerialNumber;

                    RALMEDEX.DASLib.Command.Ribeye.QueryNumberOfLEDs cmdNLEDs = new Command.Ribeye.QueryNumberOfLEDs(comm);
                    cmdNLEDs.SyncExecute();
                    modCount = cmdNLEDs.NumberOfLEDs;
                }
                

                // There is one module per LED, so the array length equals modCount.
                info.Modules = new InfoResult.Module[modCount];

                // The firmware version is not queried; every entry uses "0000".
                comm.FirmwareVersion = "0000";


                csdev.SerialNumber = serial;

                // Both arrays hold modCount + 1 entries: index 0 is the device itself and index i
                // + 1 is module i. For 18 modules that gives 19 entries.
                string[] serialNumbersArray = new string[modCount + 1];
                string[] firmwareVersionsArray = new string[modCount + 1];
                
                serialNumbersArray[0] = csdev.SerialNumber;
                firmwareVersionsArray[0] = comm.FirmwareVersion;

                for (int i = 0; i < modCount; i++)
                {
                    InfoResult.Module mod = new InfoResult.Module();
                    mod.ModuleArrayIndex = i;
                    mod.MaxRecordingSamples = 300000;
                    mod.NumberOfChannels = 3;
                    // Each module serial is derived from the device serial; for example, module 3
                    // of an armed device becomes "Ribeye-3".
                    mod.SerialNumber = csdev.SerialNumber + "-" + i.ToString();


                    mod.SupportedModes = new[] { RALMEDEX.DAS.Concepts.Test.Module.RecordingMode.Raw, RALMEDEX.DAS.Concepts.Test.Module.RecordingMode.Prefilter };
                    // Only 10000 is offered as a sample rate, although the anti-aliasing
                    // dictionary covers nine rates.
                    mod.SupportedSampleRates = new[] { (uint)10000 };
                    mod.TypeOfModule = InfoResult.Module.ModuleType.RIBEYE;
                    mod.SampleRate2AAFrequency = Samplerate2AAFilterDict;

                    info.Modules[i] = mod;

                    serialNumbersArray[i + 1] = mod.SerialNumber;
                    firmwareVersionsArray[i + 1] = "0000";

                }

                info.MaxEventStorageSpaceInBytes = 5400000;
                // One byte per module per sample clock, so 18 modules give 18 bytes.
                info.NumberOfBytesPerSampleClock = modCount;

                ICommunication_DASInfo infoObject = new ICommunication_DASInfo();
                infoObject.SerialNumbers = serialNumbersArray;
                infoObject.FirmwareVersions = firmwareVersionsArray;

                // Both info objects are assigned only after every module has been built, so a
                // failure inside the loop leaves the previous values in place until the catch
                // below replaces the InfoResult.
                comm.DASInfo = infoObject;
                ((IInformation)csdev).DASInfo = info;
                
                return true;
            }
            catch (Exception)
            {
                // On any failure, an empty module list is installed and the device is marked as in
                // update mode. Unlike the SLICE handlers, this still returns false. Settings
                // already made, such as ProtocolVersion or SerialNumber, are not rolled back.
                InfoResult info = new InfoResult();
                info.MaxNumberOfModules = 10;
                info.Modules = new InfoResult.Module[0];
                ((IInformation)csdev).DASInfo = info;

                dev.InUpdateMode = true;

                return false;
            }
        }


        /// <summary>
        /// Creates a new, unconnected Ethernet Ribeye communication object.
        /// </summary>
        public ICommunication GetICommunication()
        {
            return new EthernetRibeye();
        }

        /// <summary>
        /// The "as" cast yields null for any other device type, and reading Comm then throws;
        /// IsCorrectType tells whether the cast will succeed.
        /// </summary>
        public ICommunication GetICommunication(ConnectedDevice dev)
        {
            return (dev.dev as ConnectedEthernetRibeye).Comm;
        }

        public IConnectedDevice GetIConnectedDevice(ICommunication comm)
        {
            return new ConnectedEthernetRibeye(comm as EthernetRibeye);
        }

        public bool IsCorrectType(ConnectedDevice dev)
        {
            return dev.dev is ConnectedEthernetRibeye;
        }

        public ConnectedDevice.DASType GetDASType()
        {
            return ConnectedDevice.DASType.ETHERNET_RIBEYE;
        }

        /// <summary>
        /// The Ribeye has no USB identity here: an empty GUID, product ID 0 and an empty product
        /// string.
        /// </summary>
        public Guid GetGuid()
        {
            return Guid.Empty;
        }

        public int GetProductID()
        {
            return 0;
        }

        public string GetProductIDString()
        {
            return string.Empty;
        }
        private DeviceHandling _handler;
        public void SetHandler(DeviceHandling handler)
        {
            _handler = handler;
        }
    }

    /// <summary>
    /// Base class for SLICE type devices
    /// Handlers: WinUSBSliceHandling, WinUSBSlice2Handling
    /// </summary>
    public abstract partial class SliceHandling : IDeviceSetup
    {
        /// <summary>
        /// These are the sample rates offered by every SLICE module. ResetupDASInfo clones the
        /// array for each module, so the static list itself is never handed out.
        /// </summary>
        protected static readonly uint[] SamplerateList = new uint[] { 500, 1000, 2500, 5000, 10000, 20000, 25000, 50000, 100000 };
        protected static readonly float AAFilterDivider = 5;
        /// <summary>
        /// Maps each sample rate to rate / 5; for example, 2500 maps to 500. One instance is shared
        /// by every SLICE module.
        /// </summary>
        protected static readonly Dictionary<uint, float> Samplerate2AAFilterDict = new Dictionary<uint, float>
        {
            { 500, 500/AAFilterDivider },
            { 1000, 1000/AAFilterDivider },
            { 2500, 2500/AAFilterDivider },
            { 5000, 5000/AAFilterDivider },
            { 10000, 10000/AAFilterDivider },
            { 20000, 20000/AAFilterDivider },
            { 25000, 25000/AAFilterDivider },
            { 50000, 50000/AAFilterDivider },
            { 100000, 100000/AAFilterDivider },
        };
        /// <summary>
        /// This limit of 8 is used when SLICE info is built normally; the update-mode fallback in
        /// QueryInformation reports 10 instead.
        /// </summary>
        protected const uint MaxNumberOfModules = 8;
        /// <summary>
        /// When true, failures in ReadProtocolVersion and ResetupDASInfo are logged and absorbed
        /// instead of rethrown, so a device that does not respond properly can still be listed.
        /// </summary>
        protected bool UtilityMode;

        public abstract ICommunication GetICommunication();

        public abstract ICommunication GetICommunication(ConnectedDevice dev);

        public abstract IConnectedDevice GetIConnectedDevice(ICommunication comm);

        public abstract bool IsCorrectType(ConnectedDevice dev);

        public abstract ConnectedDevice.DASType GetDASType();

        public abstract Guid GetGuid();

        public SliceHandling(bool _utilMode)
        {
            this.UtilityMode = _utilMode;
        }

        /// <summary>
        /// Calling retrieve gains... this method is used for initialization of SLICE
        /// </summary>
        /// <param name="dev">the connection to use</param>
        protected void DummyRetriveGainCodes(ICommunication dev)
        {
            try
            {
                Command.SLICE.QueryArmAttribute command = new Command.SLICE.QueryArmAttribute(dev);
                command.Key = Command.SLICE.AttributeTypes.ArmAndEventAttributes.GainCodes;
                command.SyncExecute();
            }
            catch { /*eat this error, its just an init that we fail sometimes*/ }
        }

        /// <summary>
        /// Sends a boot count query and discards the answer; an exception is swallowed, so a
        /// failure here never stops QueryInformation.
        /// </summary>
        protected void DummyRetreiveDasBootCount(ICommunication  dev)
        {
            try
            {
                Command.SLICE.QuerySystemAttribute command = new Command.SLICE.QuerySystemAttribute(dev);
                command.Key = Command.SLICE.AttributeTypes.SystemAttributes.BootCount;
                command.SyncExecute();
            }
            catch { /*eat this error, its just an init that we fail sometimes*/ }
        }

        /// <summary>
        /// Returns without doing anything unless the connection is also an IDASCommunication. The
        /// DAS calibration date comes back as a day count, which is added to 1970-01-01. Each
        /// module is then queried separately.
        /// </summary>
        protected virtual void ReadCalDates(ICommunication dev)
        {

            RALMEDEX.DASLib.Service.IDASCommunication das = dev as IDASCommunication;

            if (das == null)
            {
                return;
            }
            try
            {
                RALMEDEX.DASLib.Command.SLICE.QuerySystemAttribute command = new Command.SLICE.QuerySystemAttribute(dev);
                command.Key = RALMEDEX.DASLib.Command.SLICE.AttributeTypes.SystemAttributes.DASCalDate;
                command.SyncExecute();

                // Convert.ToInt32 throws if the value is not numeric; that is handled by the outer
                // catch, which clears the DAS date.
                int dt = Convert.ToInt32(command.Value);

                das.DASInfo.CalibrationDate = new DateTime(1970, 1, 1).AddDays(dt);


                // The bridge query addresses module i as device ID i + 1, so module 0 is device 1.
                // A failure for one module only clears that module's date, and the loop continues.
                for (int i = 0; i < das.DASInfo.Modules.Length; i++)
                {
                    InfoResult.Module m = das.DASInfo.Modules[i];
                    // Null module entries are skipped, and no query is sent for them.
                    if (m == null)
                        continue;


                    try
                    {
                        RALMEDEX.DASLib.Command.SLICE.QuerySystemAttribute_Bridge command2 = new Command.SLICE.QuerySystemAttribute_Bridge(dev);
                        command2.DeviceID = Convert.ToByte(1 + i);

                        command2.Key = RALMEDEX.DASLib.Command.SLICE.AttributeTypes.SystemAttributes_Bridge.SenseCalDate;
                        command2.SyncExecute();

                        dt = Convert.ToInt32(command2.Value);
                        m.CalibrationDate = new DateTime(1970, 1, 1).AddDays(dt);
                    }
                    catch (Exception e)
                    {
                        APILogger.Log(e);
                        m.CalibrationDate = null;
                    }
                }

            }
            catch (Exception e)
            {
                // Failures whose message contains "StatusAttributeNotRegistered" are not logged,
                // but the DAS date is still cleared. Module dates are left as they were when this
                // outer path is taken.
                if (!e.Message.Contains("StatusAttributeNotRegistered"))
                {
                    APILogger.Log(e);
                }

                das.DASInfo.CalibrationDate = null;
            }

        }

        /// <summary>
        /// Read protocol version from the specified connection - if this fails then fallback to the assumption that this is version 1
        /// </summary>
        /// <param name="dev"></param>
        /// <param name="name"></param>
        protected void ReadProtocolVersion(ICommunication dev, string name)
        {
            // The version starts at 1 so the version query can be sent under that protocol.
            // EthernetSliceDB connections keep version 1 without being queried. When the query
            // fails in UtilityMode, the exception is swallowed and the version stays 1; otherwise
            // it is rethrown to QueryInformation.
            try
            {
                // assume this is a 1 slice so we can run a command to detect what version this is
                dev.ProtocolVersion = 1;

                if (dev is EthernetSliceDB)
                    return;

                RALMEDEX.DASLib.Command.SLICE.QueryProtocolVersion command = new Command.SLICE.QueryProtocolVersion(dev);
                command.SyncExecute();

                dev.ProtocolVersion = command.Version;
            }
            catch (Exception ex)
            {
                APILogger.LogString("SliceHandling.IsInUpdateMode exception: " + name);
                APILogger.LogException(ex);                
                
                if (!UtilityMode)
                {
                    throw;
                }                
            }
        }

        /// <summary>
        /// Test to see if the passed DAS connection is in update mode
        /// </summary>
        /// <param name="dev"></param>
        /// <param name="name"></param>
        protected bool IsInUpdateMode(ICommunication dev, string name)
        {
            // Returns false for EthernetSliceDB connections without sending anything. Any
            // exception also gives false, so callers cannot tell a failed query from a device that
            // is simply not updating.
            try
            {
                if (dev is EthernetSliceDB)
                    return false;

                RALMEDEX.DASLib.Command.SLICE.QueryInFirmwareUpdateMode command = new Command.SLICE.QueryInFirmwareUpdateMode(dev);
                command.SyncExecute();

                return command.InUpdateMode;
            }
            catch (Exception ex)
            {
                APILogger.LogString("SliceHandling.IsInUpdateMode exception: " + name);
                APILogger.LogException(ex);                
                
                return false;
            }
        }

        /// <summary>
        /// Attemp to read a system attribute handing errors accordingly
        /// this is prime use for sys attributes the back TDAS did not support
        /// </summary>
        /// <param name="at"></param>
        /// <param name="com"></param>
        protected void QuerySystemAttributeSafe(RALMEDEX.DASLib.Command.SLICE.AttributeTypes.SystemAttributes at, ICommunication com)
        {
            // Sends the query with 120000 as the command's second constructor argument and
            // discards the value. A failure is logged with the attribute and the serial number and
            // is not rethrown.
            try
            {
                RALMEDEX.DASLib.Command.SLICE.QuerySystemAttribute command = new Command.SLICE.QuerySystemAttribute(com,120000);
                command.Key = at;
                command.SyncExecute();

            }
            catch (Exception ex)
            {
                APILogger.Log("Failed to query ", at, com.SerialNumber, ex);
            }
        }

       
        /// <summary>
        /// Query the information from the attached DAS.  
        /// This is a very verbose as to what has been discovered; it takes about 25 communications to this DAS
        /// </summary>
        /// <param name="dev">This is the ICommunication substrate device which we are implementing on</param>
        /// <returns>True if the information is filled out - else false</returns>
        public virtual bool QueryInformation(ConnectedDevice dev)
        {
            if (dev == null || dev.dev == null || string.IsNullOrEmpty(dev.dev.ConnectString))
            {
                APILogger.LogString("SliceHandling.QueryInformation: Invalid parameter passed1");
                return false;
            }

            if (!(dev.dev is IConnectedDAS) || !((dev.dev as IConnectedDAS).dasComm is ICommunication) || (dev.dev as IConnectedDAS).dasComm == null)
            {
                APILogger.LogString("SliceHandling.QueryInformation: Invalid parameter passed2");
                return false;
            }

            // The checks above guarantee that this cast succeeds and that lookup (the connect
            // string) is non-empty; lookup is used only to label log entries.
            ICommunication dev_DASHandlerBase = (dev.dev as IConnectedDAS).dasComm as ICommunication;
            string lookup = dev.dev.ConnectString;

            try
            {
                APILogger.LogString("SliceHandling.QueryInformation: " + lookup);

                // This must come first: it sets ProtocolVersion on the connection before
                // SetupDASInfo sends its commands.
                ReadProtocolVersion(dev_DASHandlerBase, lookup);

                SetupDASInfo(dev_DASHandlerBase, lookup);

                // EthernetSliceDB connections stop here: once SetupDASInfo has succeeded, no dummy
                // queries or attribute pre-reads are sent.
                if (dev_DASHandlerBase is EthernetSliceDB)
                {
                    return true;
                }

                //Calling retrieve gains... this is a last gap test  to make sure we don't assume to much
                //used because a DAS was found where QuerySystemInformation was wrong
                DummyRetriveGainCodes(dev_DASHandlerBase);

                //this is in effect to detect a all call syntax error on the DAS
                DummyRetreiveDasBootCount(dev_DASHandlerBase);


                
                if (dev_DASHandlerBase.IsCommandSupported(Commands.QuerySystemAttribute))
                {
                    //there are a list of attributes we use after the fact that can be undefined 
                    //they return a NAK if we ask for them before we send a start
                    //so we need to ask for them before we use them here.

                    QuerySystemAttributeSafe(RALMEDEX.DASLib.Command.SLICE.AttributeTypes.SystemAttributes.PostTriggerSampleCountUnusedV02090000, dev_DASHandlerBase);
                    // Each of these pre-reads goes through QuerySystemAttributeSafe, so one
                    // attribute failing does not stop the ones after it or fail QueryInformation.
                    QuerySystemAttributeSafe(RALMEDEX.DASLib.Command.SLICE.AttributeTypes.SystemAttributes.UploadSampleCount, dev_DASHandlerBase);
                    QuerySystemAttributeSafe(RALMEDEX.DASLib.Command.SLICE.AttributeTypes.SystemAttributes.ColdPostTriggerDelay, dev_DASHandlerBase);
                    QuerySystemAttributeSafe(RALMEDEX.DASLib.Command.SLICE.AttributeTypes.SystemAttributes.PretriggerRecordTime, dev_DASHandlerBase);
                    QuerySystemAttributeSafe(RALMEDEX.DASLib.Command.SLICE.AttributeTypes.SystemAttributes.PostTriggerDuration, dev_DASHandlerBase);

                         

                    QuerySystemAttributeSafe(RALMEDEX.DASLib.Command.SLICE.AttributeTypes.SystemAttributes.HeaterInhibit, dev_DASHandlerBase);
                    QuerySystemAttributeSafe(RALMEDEX.DASLib.Command.SLICE.AttributeTypes.SystemAttributes.BatteriesRequired, dev_DASHandlerBase);
                }
                return true;
            }
            catch (Exception e)
            {
                // The recovery path has its own try, so an exception while logging or checking
                // update mode still ends in false rather than escaping to the caller.
                try
                {
                    APILogger.LogString("SliceHandling.QueryInformation exception: " + lookup);
                    APILogger.LogException(e);                
                    // A device in update mode counts as successfully queried. It gets an empty
                    // module list and the InUpdateMode flag, which lets it be listed for firmware
                    // updating.
                    if (IsInUpdateMode(dev_DASHandlerBase, lookup))
                    {
                        InfoResult info = new InfoResult();
                        info.MaxNumberOfModules = 10;
                        info.Modules = new InfoResult.Module[0];
                        ((IInformation)dev_DASHandlerBase).DASInfo = info;
                        dev.InUpdateMode = true;
                        return true;
                    }
                    return false;
                }
                catch (Exception f)
                {
                    APILogger.LogString("DASFactory.QuerySliceInformation.EX exception: " + dev.dev.ConnectString);
                    APILogger.LogException(f);
                    return false;
                }
            }
        }

        /// <summary>
        /// The default is product ID 0 and an empty product string; none of the handlers shown
        /// override these.
        /// </summary>
        public virtual int GetProductID()
        {
            return 0;
        }

        public virtual string GetProductIDString()
        {
            return string.Empty;
        }
        protected DeviceHandling _handler;        
        public void SetHandler(DeviceHandling handler)
        {            
            _handler = handler;
        }
    }

    /// <summary>
    /// Slice 1 handler
    /// </summary>
    internal class WinUSBSliceHandling : SliceHandling
    {
        const string RALMEDEX_SLICE_WINUSB_GUID = "{f99ef36a-85f6-4042-9416-e05527c43a35}";
        const int RALMEDEX_SLICE_WINUSB_PRODUCT_ID = 8;
        const string RALMEDEX_SLICE_WINUSB_PRODUCT_ID_STR = "PID_0008";

        public WinUSBSliceHandling(bool _utilMode) : base(_utilMode)
        {

        }

        public override ICommunication GetICommunication()
        {
            return new WinUSBSlice();
        }

        public override ICommunication GetICommunication(ConnectedDevice dev)
        {
            // Returns null if the device is not a ConnectedWinUSBSlice, or if its dasComm is not
            // an ICommunication.
            return (dev.dev as ConnectedWinUSBSlice).dasComm as ICommunication;
        }

        public override IConnectedDevice GetIConnectedDevice(ICommunication comm)
        {
            return new ConnectedWinUSBSlice(comm as WinUSBSlice);
        }

        public override bool IsCorrectType(ConnectedDevice dev)
        {
            return dev.dev is ConnectedWinUSBSlice;
        }

        public override ConnectedDevice.DASType GetDASType()
        {
            return ConnectedDevice.DASType.WINUSB_SLICE;
        }

        /// <summary>
        /// The GUID is parsed from the constant string on every call.
        /// </summary>
        public override Guid GetGuid()
        {
            return new Guid(RALMEDEX_SLICE_WINUSB_GUID);
        }
    }

    /// <summary>
    /// Slice 2 handler
    /// </summary>
    public class WinUSBSlice2Handling : SliceHandling
    {
        const string RALMEDEX_SLICE2_WINUSB_GUID = "{fb10e3ff-ece3-410e-beeb-719096813fb9}";

        public WinUSBSlice2Handling(bool _utilMode) :base(_utilMode)
        {
        }

        public override ICommunication GetICommunication()
        {
            return new CDCUSBSlice();
        }

        public override ICommunication GetICommunication(ConnectedDevice dev)
        {
            // Yields null when the device is not a ConnectedCDCUSBSlice, or when its dasComm is
            // not an ICommunication.
            return (dev.dev as ConnectedCDCUSBSlice).dasComm as ICommunication;
        }

        public override IConnectedDevice GetIConnectedDevice(ICommunication comm)
        {
            return new ConnectedCDCUSBSlice(comm as CDCUSBSlice);
        }

        public override bool IsCorrectType(ConnectedDevice dev)
        {
            return dev.dev is ConnectedCDCUSBSlice;
        }

        public override ConnectedDevice.DASType GetDASType()
        {
            return ConnectedDevice.DASType.CDCUSB_SLICE;
        }

        public override Guid GetGuid()
        {
            return new Guid(RALMEDEX_SLICE2_WINUSB_GUID);
        }

        /// <summary>
        /// Uses the same validation and update-mode recovery as the base method, but returns true
        /// straight after SetupDASInfo, with no further commands.
        /// </summary>
        public override bool QueryInformation(ConnectedDevice dev)
        {
            if (dev == null || dev.dev == null || string.IsNullOrEmpty(dev.dev.ConnectString))
            {
                APILogger.LogString("SliceHandling.QueryInformation: Invalid parameter passed1");
                return false;
            }

            if (!(dev.dev is IConnectedDAS) || !((dev.dev as IConnectedDAS).dasComm is ICommunication) || (dev.dev as IConnectedDAS).dasComm == null)
            {
                APILogger.LogString("SliceHandling.QueryInformation: Invalid parameter passed2");
                return false;
            }

            ICommunication dev_DASHandlerBase = (dev.dev as IConnectedDAS).dasComm as ICommunication;
            string lookup = dev.dev.ConnectString;

            try
            {
                APILogger.LogString("SliceHandling.QueryInformation: " + lookup);

                ReadProtocolVersion(dev_DASHandlerBase, lookup);



                // With UtilityMode on, ResetupDASInfo absorbs its own failures, so this call
                // returns normally and QueryInformation reports true even with "UNKNOWN" values.
                SetupDASInfo(dev_DASHandlerBase, lookup);

                return true;
            }
            catch (Exception e)
            {
                try
                {
                    APILogger.LogString("SliceHandling.QueryInformation exception: " + lookup);
                    APILogger.LogException(e);
                    if (IsInUpdateMode(dev_DASHandlerBase, lookup))
                    {
                        InfoResult info = new InfoResult();
                        info.MaxNumberOfModules = 10;
                        info.Modules = new InfoResult.Module[0];
                        ((IInformation)dev_DASHandlerBase).DASInfo = info;
                        dev.InUpdateMode = true;

                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
                catch (Exception f)
                {
                    APILogger.LogString("DASFactory.QuerySliceInformation.EX exception: " + dev.dev.ConnectString);
                    APILogger.LogException(f);
                    return false;
                }
            }
        }

        /// <summary>
        /// Passes this handler's UtilityMode through, so callers without a handler instance can run
        /// the same setup through the static method.
        /// </summary>
        protected override void SetupDASInfo(ICommunication dev, string name)
        {
             ResetupDASInfo(dev, name, this.UtilityMode);
        }

        /// <summary>
        /// Queries the stack contents, in which index 0 of each array is the DAS and indexes 1 and
        /// up are its slices. SliceCount includes the DAS itself, so a SliceCount of 4 yields 3
        /// modules. When the DAS is not armed, each module gets its serial, firmware, type and
        /// programmability. A failure is rethrown unless UtilityMode is set, in which case
        /// "UNKNOWN" placeholders are installed.
        /// </summary>
        public static void ResetupDASInfo(RALMEDEX.DASLib.Communication.ICommunication dev, string name, bool UtilityMode)
        {
            // The same connection is used both as ICommunication (firmware, communication-level
            // info) and as IDASCommunication (serial number and InfoResult).
            IDASCommunication icomm = dev as IDASCommunication;
            try
            {
                //Hey scientist... this is very verbose 
                RALMEDEX.DASLib.Command.SLICE.QueryStackContents command = new Command.SLICE.QueryStackContents(dev);
                command.SyncExecute();

                //MSP430 version query
                try
                {
                    if (dev.IsCommandSupported(Commands.QueryMSP430FirmwareReport))
                    {
                        // The firmware report is requested only for its side effects on the
                        // connection; its result is not read here.
                        new Command.SLICE.QueryMSP430FirmwareVersion(dev).SyncExecute();
                    }
                }
                catch (Exception)
                {
                    //we eat this error because its not a setup command
                    //in the past we have seen this cause Slice DAS stacks with OS to not be recognized 
                }

                // Index 0 of the stack arrays describes the DAS itself.
                dev.FirmwareVersion = command.FirmwareVersion[0];
                icomm.SerialNumber = command.SerialNumber[0];
                // The communication-level info keeps the full arrays, DAS included, while
                // InfoResult modules use entries 1 and up.
                dev.DASInfo = new ICommunication_DASInfo(command.SerialNumber, command.FirmwareVersion);

                InfoResult info = new InfoResult();
                info.MaxNumberOfModules = SliceHandling.MaxNumberOfModules;

                // Six bytes per module per sample clock; for example, a SliceCount of 4 gives 6 ×
                // 3 = 18.
                info.NumberOfBytesPerSampleClock = (uint)(6 * (command.SliceCount - 1));
                info.OwningDAS = icomm;


                RALMEDEX.DASLib.Command.SLICE.QueryArmAndTriggerStatus cmATStatus = new RALMEDEX.DASLib.Command.SLICE.QueryArmAndTriggerStatus(dev);
                cmATStatus.SyncExecute();
                // When the DAS is armed, no module entries are built and info.Modules is not set
                // here.
                if (!cmATStatus.IsArmed)
                {
                    info.Modules = new InfoResult.Module[command.SliceCount - 1];

                    for (int i = 0; i < command.SliceCount - 1; i++)
                    {
                        InfoResult.Module mod = new InfoResult.Module();
                        mod.ModuleArrayIndex = i;
                        // Each module keeps a reference back to its InfoResult.
                        mod.OwningInfoResult = info;

                        // Storage space and bytes per sample clock are left null on each module;
                        // the per-clock total is kept on the InfoResult.
                        mod.MaxEventStorageSpaceInBytes = null;

                        mod.NumberOfBytesPerSampleClock = null;
                        mod.NumberOfChannels = 3;

                        mod.SerialNumber = command.SerialNumber[i + 1];



                        mod.FirmwareVersion = command.FirmwareVersion[i + 1];
                        
                        mod.SupportedModes = new[] { RALMEDEX.DAS.Concepts.Test.Module.RecordingMode.Raw, RALMEDEX.DAS.Concepts.Test.Module.RecordingMode.Prefilter };
                        // Each module gets its own copy of the rate list, so changing one module's
                        // rates does not touch the others or the shared static list.
                        mod.SupportedSampleRates = (uint[])SliceHandling.SamplerateList.Clone();

                        
                        var types = (IEnumerable<byte>)command.SliceType;
                        // The slice type is read at index i + 1, matching the serial and firmware
                        // arrays, so module 0 uses the first slice after the DAS.
                        short type = Convert.ToInt16(types.ToArray()[i + 1]);
                        // Starts as false and stays false when the hardware query is unsupported
                        // or throws.
                        mod.IsProgrammable = false;
                        if (dev.IsCommandSupported(Commands.QueryHardwareConfiguration))
                        {
                            try
                            {
                                //This next command will fail on some modules, such as DAS1
                                Command.SLICE.QueryHardwareConfiguration queryHardwareTypeCommand = new Command.SLICE.QueryHardwareConfiguration(dev, 1 + i);
                                queryHardwareTypeCommand.SyncExecute();
                                Command.SLICE.QueryHardwareConfiguration.Types hardWareType = queryHardwareTypeCommand.HardwareType;
                                // Only these four hardware types mark a module as programmable.
                                if (hardWareType == Command.SLICE.QueryHardwareConfiguration.Types.DSCMIM ||
                                    hardWareType == Command.SLICE.QueryHardwareConfiguration.Types.SignalConditioner ||
                                    hardWareType == Command.SLICE.QueryHardwareConfiguration.Types.RemoteSignalConditioner ||
                                    hardWareType == Command.SLICE.QueryHardwareConfiguration.Types.MIM )
                                {
                                    
                                    mod.IsProgrammable = true;
                                }
                                else
                                {
                                    mod.IsProgrammable = false;
                                }
                            }
                            catch(Exception ex)
                            {
                                //This is only true for the SCDC modules, without a DSC           
                                
                                APILogger.Log("failed to query hardware configuration", ex);                             
                                
                            }
                        }

                        // Type codes 1 to 4 map to DIO, PM, IEPE and BRIDGE. Any other code is
                        // logged and recorded as Unknown, and the module is still added.
                        switch (type)
                        {
                            case 2:
                                mod.TypeOfModule = InfoResult.Module.ModuleType.SIM_PM;
                                break;
                            case 4:
                                mod.TypeOfModule = InfoResult.Module.ModuleType.SIM_BRIDGE;
                                break;
                            case 3:
                                mod.TypeOfModule = InfoResult.Module.ModuleType.SIM_IEPE;
                                break;
                            case 1:
                                mod.TypeOfModule = InfoResult.Module.ModuleType.SIM_DIO;
                                break;
                            default:
                                APILogger.Log("WARNING! unknown slice module type: " + type.ToString());
                                mod.TypeOfModule = RALMEDEX.DASLib.Service.InfoResult.Module.ModuleType.Unknown;
                                break;
                        }
                        mod.SampleRate2AAFrequency = SliceHandling.Samplerate2AAFilterDict;

                        info.Modules[i] = mod;
                    }
                }

                // Assigned only after all modules are built; if anything above throws, the catch
                // either rethrows or installs the fallback InfoResult.
                icomm.DASInfo = info;
            }
            catch (Exception e)
            {
                APILogger.LogString("SliceHandling.SetupDASInfo exception: " + name);
                APILogger.LogException(e);
                
                /*ok this trys to handle out of intended range radian atom DAS receiver connections 
                 * that screw up the HID and update out of range DAS as best as possible
                 * it should make them so ocm and update can discover the usb++ connection
                 */
                if (!UtilityMode)
                {
                    throw;
                }

                //this should hopefully be accurate
                dev.FirmwareVersion = "UNKNOWN";
                icomm.SerialNumber = "UNKNOWN";
                dev.DASInfo = new RALMEDEX.DASLib.Communication.ICommunication_DASInfo();
                dev.DASInfo.SerialNumbers = new string[] { icomm.SerialNumber };
                dev.DASInfo.FirmwareVersions = new string[] { dev.FirmwareVersion };

                InfoResult info = new InfoResult();
                info.MaxNumberOfModules = SliceHandling.MaxNumberOfModules;
                info.NumberOfBytesPerSampleClock = 0;
                info.MaxEventStorageSpaceInBytes = 0;
                info.OwningDAS = icomm;
                info.Modules = new InfoResult.Module[0];
                icomm.DASInfo = info;
            }
        }
    }
}
