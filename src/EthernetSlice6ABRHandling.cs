using System;
using System.Linq;
using RALMEDEX.DASLib.Service;
using RALMEDEX.Utilities.Logging;
using RALMEDEX.DASLib.Communication;
using RALMEDEX.DASLib.Command.SLICE;
using RALMEDEX.DASLib.Command.SLICE.AttributeTypes;

namespace RALMEDEX.DASLib.DASFactory
{
    /// <summary>
    /// Slice ethernet specific handling, constructor called by handler to serve requests for the SLICE Ethernet devices and communication.  This was a exact copy of the 6ABR
    /// handling with a couple of Ethernet comm defs mixed in to satisfy the different comm functions needed.
    /// </summary>
    internal class EthernetSlice6ABRHandling : WinUSBSlice6Handling
    {
        /// <summary>
        /// constructor with util mode indicator
        /// </summary>
        /// <param name="_utilMode"></param>
        public EthernetSlice6ABRHandling(bool _utilMode) : base(_utilMode) { }


        /// <summary>
        /// return the communiciation class for this Slice ethernet device so the calling method can
        /// initialize a connection
        /// </summary>
        /// <returns>ICommunication</returns>
        public override ICommunication GetICommunication()
        {
            // Each call creates a new, unconnected communication object; the caller owns it and
            // opens the connection.
            return new EthernetSlice6ABR();
        }

        /// <summary>
        /// test whether a device is a slice ethernet device by safe cast to the ConnectedEthernet object
        /// </summary>
        /// <param name="dev"></param>
        /// <returns></returns>
        public override bool IsCorrectType(ConnectedDevice dev)
        {
            // Only ConnectedEthernetSlice6ABR matches. Other Ethernet slice types have their own
            // handlers, so this check keeps requests apart.
            return dev.dev is ConnectedEthernetSlice6ABR;
        }

        /// <summary>
        /// return the communication class directly from the device passed in.
        /// </summary>
        /// <param name="dev"></param>
        /// <returns></returns>
        public override ICommunication GetICommunication(ConnectedDevice dev)
        {
            // Call only after IsCorrectType returns true. Otherwise the as-cast yields null and
            // reading Comm throws NullReferenceException.
            return (dev.dev as ConnectedEthernetSlice6ABR).Comm;
        }

        /// <summary>
        /// build and return a connected device based upon the communication passed in.
        /// </summary>
        /// <param name="comm"></param>
        /// <returns></returns>
        public override IConnectedDevice GetIConnectedDevice(ICommunication comm)
        {
            // A comm that is not an EthernetSlice6ABR becomes null through the as-cast, and the
            // wrapper is built around that null.
            return new ConnectedEthernetSlice6ABR(comm as EthernetSlice6ABR);
        }

        /// <summary>
        /// build and return a sdb connected device theoretically based upon the communication passed in.
        /// the IConnected must have a predefined DAS type to indicate what type if requested.
        /// </summary>
        /// <param name="comm"></param>
        /// <returns></returns>
        public IConnectedDevice GetIConnectedSDBDevice(ICommunication comm)
        {
            // This builds a ConnectedEthernetSDB from an EthernetSliceDB comm, whatever DAS type
            // this handler reports.
            return new ConnectedEthernetSDB(comm as EthernetSliceDB);
        }

        /// <summary>
        /// return what type of DAS this enum corresponds to 
        /// </summary>
        /// <returns></returns>
        public override ConnectedDevice.DASType GetDASType()
        {
            return ConnectedDevice.DASType.ETHERNET_SLICE6ABR;
        }

        /// <summary>
        /// used to get to the newer DASFactory xml-io load/save so we can load the cards.
        /// </summary>
        /// <returns></returns>
        public override System.Guid GetGuid()
        {
            // Guid.Empty marks this handler as having no entry in the xml-io load/save lookup.
            return Guid.Empty;
        }

        /// <summary>
        /// communication specific way to query this DAS for its information..
        /// place into the comm classes DASInfo object.
        /// </summary>
        /// <param name="dev">dev</param>
        /// <returns>bool</returns>
        public override bool QueryInformation(ConnectedDevice dev)
        {
            // Fails fast without touching the device when there is no device or no connect string
            // to address it by.
            if (dev == null || dev.dev == null || String.IsNullOrEmpty(dev.dev.ConnectString))
            {
                APILogger.LogString("SliceHandling.QueryInformation: Invalid parameter passed1");
                return false;
            }

            // The comm must be present and be an ICommunication before any command is sent,
            // because the try block below relies on both.
            if ((dev.dev is IConnectedDAS) == false || (dev.dev as IConnectedDAS).dasComm is ICommunication == false || (dev.dev as IConnectedDAS).dasComm == null)
            {
                APILogger.LogString("SliceHandling.QueryInformation: Invalid parameter passed2");
                return false;
            }

            var comm = (dev.dev as IConnectedDAS).dasComm as ICommunication;
            var name = dev.dev.ConnectString;

            try
            {
                APILogger.LogString("SliceHandling.QueryInformation: " + name);
                // Reads the protocol version before the device info, so SetupDASInfo runs with the
                // version already read. An exception from either step goes to the update-mode
                // check.
                ReadProtocolVersion(comm, name);
                SetupDASInfo(comm, name);

                return true;
            }
            catch (Exception ex)
            {
                // IsInUpdateMode talks to the device too and can throw. This inner try makes that
                // case return false instead of escaping.
                try
                {
                    APILogger.LogString("SliceHandling.QueryInformation exception: " + name);
                    APILogger.LogException(ex);

                    if (IsInUpdateMode(comm, name))
                    {
                        // For a device in update mode, this stub replaces DASInfo: an empty module
                        // array (not null) and a fixed module limit. The device is still listed
                        // with zero modules.
                        var newDASInfo = new InfoResult();

                        newDASInfo.MaxNumberOfModules = 10;
                        newDASInfo.Modules = new InfoResult.Module[0];

                        (dev.dev as IConnectedDAS).dasComm.DASInfo = newDASInfo;
                        dev.InUpdateMode = true;
                        // Returning true reports the device as found even though the normal query
                        // failed. InUpdateMode tells callers why its info is empty.
                        return true;
                    }
                    return false;
                }
                catch (Exception ex2)
                {
                    APILogger.LogString("DASFactory.QuerySliceInformation.EX exception: " + dev.dev.ConnectString);
                    APILogger.LogException(ex2);
                    return false;
                }
            }
        }

        /// <summary>
        /// Sets up the DAS information modules and calibration.
        /// </summary>
        /// <param name="dev">dev</param>
        /// <param name="name">name</param>
        /// <returns>void</returns>
        protected override void SetupDASInfo(ICommunication dev, string name)
        {
            // Module and calibration setup comes from the slice 1.5 routine. No separate
            // calibration-date read runs here.
            WinUSBSlice1_5Handling.ResetupDASInfo(dev, name, UtilityMode);
        }

    }
}
