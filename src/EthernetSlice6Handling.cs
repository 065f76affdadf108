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
    internal class EthernetSlice6Handling : WinUSBSlice6Handling
    {
        /// <summary>
        /// constructor with util mode indicator
        /// </summary>
        /// <param name="_utilMode"></param>
        public EthernetSlice6Handling(bool _utilMode) : base(_utilMode){}


		/// <summary>
		/// return the communiciation class for this Slice ethernet device so the calling method can
		/// initialize a connection
		/// </summary>
		/// <returns>ICommunication</returns>
		public override ICommunication GetICommunication()
		{
            // Each call creates a new, unconnected EthernetSlice6, owned by the caller. No
            // disconnect handler is attached, unlike the DB, PowerPro and TsrAir handlers.
            return new EthernetSlice6();
		}

        /// <summary>
        /// test whether a device is a slice ethernet device by safe cast to the ConnectedEthernet object
        /// </summary>
        /// <param name="dev"></param>
        /// <returns></returns>
		public override bool IsCorrectType(ConnectedDevice dev)
		{
            // Only ConnectedEthernetSlice6 matches, so ABR, TC and DB devices fall to their own
            // handlers.
            return dev.dev is ConnectedEthernetSlice6;
		}

		/// <summary>
		/// return the communication class directly from the device passed in.
		/// </summary>
		/// <param name="dev"></param>
		/// <returns></returns>
		public override ICommunication GetICommunication(ConnectedDevice dev)
		{
            // Valid only after IsCorrectType succeeds. On another type the as-cast gives null and
            // reading Comm throws.
            return (dev.dev as ConnectedEthernetSlice6).Comm;
		}

		/// <summary>
		/// build and return a connected device based upon the communication passed in.
		/// </summary>
		/// <param name="comm"></param>
		/// <returns></returns>
		public override IConnectedDevice GetIConnectedDevice(ICommunication comm)
		{
            // If comm is not an EthernetSlice6, the as-cast passes null to the wrapper.
            return new ConnectedEthernetSlice6(comm as EthernetSlice6);
		}
        /// <summary>
        /// build and return a sdb connected device theoretically based upon the communication passed in.
        /// the IConnected must have a predefined DAS type to indicate what type if requested.
        /// </summary>
        /// <param name="comm"></param>
        /// <returns></returns>
        public IConnectedDevice GetIConnectedSDBDevice(ICommunication comm)
        {
            // Builds a ConnectedEthernetSDB from an EthernetSliceDB comm, separate from the Slice6
            // type above.
            return new ConnectedEthernetSDB(comm as EthernetSliceDB);
        }
		/// <summary>
		/// return what type of DAS this enum corresponds to 
		/// </summary>
		/// <returns></returns>
		public override ConnectedDevice.DASType GetDASType()
		{
            return ConnectedDevice.DASType.ETHERNET_SLICE6;
		}

		/// <summary>
		/// used to get to the newer DASFactory xml-io load/save so we can load the cards.
		/// </summary>
		/// <returns></returns>
		public override System.Guid GetGuid()
		{
			// Guid.Empty means no xml-io load/save entry for this handler.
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
			// Without a device or a connect string there is nothing to query or log by, so this
			// returns false.
			if (dev == null || dev.dev == null || String.IsNullOrEmpty(dev.dev.ConnectString))
			{
				APILogger.LogString("SliceHandling.QueryInformation: Invalid parameter passed1");
				return false;
			}

			// Guards the comm cast below so that the try block only fails on device I/O.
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
                // The protocol version is read first, then the info. A failure in either step
                // triggers the update-mode probe.
                ReadProtocolVersion(comm, name);
                SetupDASInfo(comm, name);

                return true;
            }
            catch (Exception ex)
            {
                // The update-mode probe can itself throw. This catch turns that into a plain
                // false.
                try
                {
                    APILogger.LogString("SliceHandling.QueryInformation exception: " + name);
                    APILogger.LogException(ex);

                    if (IsInUpdateMode(comm, name))
                    {
                        // A device in update mode gets stub info: an empty module array and a
                        // fixed maximum, so callers find zero modules rather than null.
                        var newDASInfo = new InfoResult();

                        newDASInfo.MaxNumberOfModules = 10;
                        newDASInfo.Modules = new InfoResult.Module[0];

                        (dev.dev as IConnectedDAS).dasComm.DASInfo = newDASInfo;
                        dev.InUpdateMode = true;
                        // True keeps the update-mode device in the connected list despite the
                        // failed query.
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
            // Delegates to the slice 1.5 setup. No calibration date is read for this type.
            WinUSBSlice1_5Handling.ResetupDASInfo(dev, name, UtilityMode);
        }

    }
}
