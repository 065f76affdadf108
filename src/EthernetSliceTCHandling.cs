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
	/// Slice ethernet specific handling, constructor called by handler to serve requests for the slice ethernet devices and communication.
	/// </summary>
	internal class EthernetSliceTCHandling : WinUSBSlice6Handling
	{
		/// <summary>
		/// constructor with util mode indicator
		/// </summary>
		/// <param name="_utilMode"></param>
		public EthernetSliceTCHandling(bool _utilMode) : base(_utilMode){}


		/// <summary>
		/// return the communiciation class for this Slice ethernet device so the calling method can
		/// initialize a connection
		/// </summary>
		/// <returns>ICommunication</returns>
		public override ICommunication GetICommunication()
		{
            // Returns a new, unconnected EthernetSliceTC that the caller owns. No disconnect event
            // is wired here.
            return new EthernetSliceTC();
		}

		/// <summary>
		/// test whether a device is a slice ethernet device by safe cast to the ConnectedEthernet object
		/// </summary>
		/// <param name="dev"></param>
		/// <returns></returns>
		public override bool IsCorrectType(ConnectedDevice dev)
		{
            // Only ConnectedEthernetSliceTC matches this handler.
            return dev.dev is ConnectedEthernetSliceTC;
		}

		/// <summary>
		/// return the communication class directly from the device passed in.
		/// </summary>
		/// <param name="dev"></param>
		/// <returns></returns>
		public override ICommunication GetICommunication(ConnectedDevice dev)
		{
            // Requires IsCorrectType first. A device of another type makes the as-cast null and
            // this line throw.
            return (dev.dev as ConnectedEthernetSliceTC).Comm;
		}

		/// <summary>
		/// build and return a connected device based upon the communication passed in.
		/// </summary>
		/// <param name="comm"></param>
		/// <returns></returns>
		public override IConnectedDevice GetIConnectedDevice(ICommunication comm)
		{
            // A comm of the wrong type reaches the wrapper as null through the as-cast.
            return new ConnectedEthernetSliceTC(comm as EthernetSliceTC);
		}
        /// <summary>
        /// build and return a sdb connected device theoretically based upon the communication passed in.
        /// the IConnected must have a predefined DAS type to indicate what type if requested.
        /// </summary>
        /// <param name="comm"></param>
        /// <returns></returns>
        public IConnectedDevice GetIConnectedSDBDevice(ICommunication comm)
        {
            // Builds a ConnectedEthernetSDB from an EthernetSliceDB comm, not a TC one.
            return new ConnectedEthernetSDB(comm as EthernetSliceDB);
        }
		/// <summary>
		/// return what type of DAS this enum corresponds to 
		/// </summary>
		/// <returns></returns>
		public override ConnectedDevice.DASType GetDASType()
		{
            return ConnectedDevice.DASType.ETHERNET_SLICETC;
		}

		/// <summary>
		/// used to get to the newer DASFactory xml-io load/save so we can load the cards.
		/// </summary>
		/// <returns></returns>
		public override System.Guid GetGuid()
		{
			// Guid.Empty: this handler has no xml-io load/save entry.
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
			// Rejects a missing device or connect string before any I/O.
			if (dev == null || dev.dev == null || String.IsNullOrEmpty(dev.dev.ConnectString))
			{
				APILogger.LogString("SliceHandling.QueryInformation: Invalid parameter passed1");
				return false;
			}

			// Makes sure a usable comm exists before the cast below and the device commands.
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
                // The protocol version comes before the info setup. Any exception from either step
                // leads to the update-mode check.
                ReadProtocolVersion(comm, name);
                SetupDASInfo(comm, name);

                return true;
            }
            catch (Exception ex)
            {
                // Keeps an exception thrown by the update-mode probe from escaping. Such a failure
                // returns false.
                try
                {
                    APILogger.LogString("SliceHandling.QueryInformation exception: " + name);
                    APILogger.LogException(ex);

                    if (IsInUpdateMode(comm, name))
                    {
                        // The stub info for update mode has an empty (non-null) module list and a
                        // fixed maximum.
                        var newDASInfo = new InfoResult();

                        newDASInfo.MaxNumberOfModules = 10;
                        newDASInfo.Modules = new InfoResult.Module[0];

                        (dev.dev as IConnectedDAS).dasComm.DASInfo = newDASInfo;
                        dev.InUpdateMode = true;
                        // Reports success so the update-mode device is still listed. InUpdateMode
                        // flags that its info is a stub.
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
            // Uses the slice 1.5 setup with no calibration-date read.
            WinUSBSlice1_5Handling.ResetupDASInfo(dev, name, UtilityMode);
        }
    }
}
