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
	internal class EthernetSlice6DBHandling : WinUSBSlice6Handling
	{
        /// <summary>
        /// Forwards a comm disconnect to the handler so the device is reported as gone. It is
        /// attached to every comm created below.
        /// </summary>
        void Com_OnDisconnected(object sender, EventArgs e)
        {
            _handler.ReportDisconnect(sender);
        }
		/// <summary>
		/// constructor with util mode indicator
		/// </summary>
		/// <param name="_utilMode"></param>
		public EthernetSlice6DBHandling(bool _utilMode) : base(_utilMode){}


		/// <summary>
		/// return the communiciation class for this Slice ethernet device so the calling method can
		/// initialize a connection
		/// </summary>
		/// <returns>ICommunication</returns>
		public override ICommunication GetICommunication()
		{
            // Every new comm is subscribed before it is returned, so a disconnect is reported even
            // when it happens during the first query.
            EthernetSlice6DB ret = new EthernetSlice6DB();
            ret.OnDisconnected += new EventHandler(Com_OnDisconnected);
            return ret;
		}

		/// <summary>
		/// test whether a device is a slice ethernet device by safe cast to the ConnectedEthernet object
		/// </summary>
		/// <param name="dev"></param>
		/// <returns></returns>
		public override bool IsCorrectType(ConnectedDevice dev)
		{
            // Only ConnectedEthernetSlice6DB matches.
            return dev.dev is ConnectedEthernetSlice6DB;
		}

		/// <summary>
		/// return the communication class directly from the device passed in.
		/// </summary>
		/// <param name="dev"></param>
		/// <returns></returns>
		public override ICommunication GetICommunication(ConnectedDevice dev)
		{
            // Call only after IsCorrectType. Otherwise the null from the as-cast throws here.
            return (dev.dev as ConnectedEthernetSlice6DB).Comm;
		}

		/// <summary>
		/// build and return a connected device based upon the communication passed in.
		/// </summary>
		/// <param name="comm"></param>
		/// <returns></returns>
		public override IConnectedDevice GetIConnectedDevice(ICommunication comm)
		{
            // A comm that is not an EthernetSlice6DB passes through the as-cast as null.
            return new ConnectedEthernetSlice6DB(comm as EthernetSlice6DB);
		}

        public IConnectedDevice GetIConnectedSDBDevice(ICommunication comm)
        {
            // Unlike the other Ethernet handlers, this builds the same Slice6DB wrapper as
            // GetIConnectedDevice.
            return new ConnectedEthernetSlice6DB(comm as EthernetSlice6DB);
        }
		/// <summary>
		/// return what type of DAS this enum corresponds to 
		/// </summary>
		/// <returns></returns>
		public override ConnectedDevice.DASType GetDASType()
		{
            return ConnectedDevice.DASType.ETHERNET_SLICE6DB;
		}

		/// <summary>
		/// used to get to the newer DASFactory xml-io load/save so we can load the cards.
		/// </summary>
		/// <returns></returns>
		public override System.Guid GetGuid()
		{
			// Guid.Empty: no xml-io load/save entry.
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
			// Fails without I/O when there is no device or connect string.
			if (dev == null || dev.dev == null || String.IsNullOrEmpty(dev.dev.ConnectString))
			{
				APILogger.LogString("SliceHandling.QueryInformation: Invalid parameter passed1");
				return false;
			}

			// The comm must exist and be an ICommunication before the try block uses it.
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
                // The version is read before the setup. A failure in either step routes to the
                // update-mode probe.
                ReadProtocolVersion(comm, name);
                SetupDASInfo(comm, name);

                return true;
            }
            catch (Exception ex)
            {
                // The probe can throw as well. This catch returns false instead of rethrowing.
                try
                {
                    APILogger.LogString("SliceHandling.QueryInformation exception: " + name);
                    APILogger.LogException(ex);

                    if (IsInUpdateMode(comm, name))
                    {
                        // Update-mode stub: empty module array and a fixed maximum, so the module
                        // count is zero rather than null.
                        var newDASInfo = new InfoResult();

                        newDASInfo.MaxNumberOfModules = 10;
                        newDASInfo.Modules = new InfoResult.Module[0];

                        (dev.dev as IConnectedDAS).dasComm.DASInfo = newDASInfo;
                        dev.InUpdateMode = true;
                        // True keeps the device listed while it is in update mode.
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
            // Runs the Slice6 module setup, then reads the calibration date. The date is stored on
            // the DASInfo that the setup has filled.
            WinUSBSlice6Handling.ResetupDASInfo(dev, name, UtilityMode);
            ReadCalDates(dev);
        }

        /// <summary>
        /// Stores the calibration date on DASInfo, or null when the device cannot supply it. It
        /// never throws out of the command.
        /// </summary>
        protected override void ReadCalDates(ICommunication dev)
        {
            IDASCommunication comm = dev as IDASCommunication;
            // A comm that is not an IDASCommunication has no DASInfo to write to, so the read is
            // skipped.
            if (comm == null)
            {
                return;
            }

            //read the cal date from the DAS
            //we don't want to dispose of this command service object
            try
            {
                QuerySystemAttributeSLICE6DB cmdGetCal = new QuerySystemAttributeSLICE6DB(dev);
                cmdGetCal.Key = SystemAttributesSLICE6DB.CalDate;
                cmdGetCal.SyncExecute();
                // Convert.ToInt32 throws on a value that does not fit or is not numeric. The catch
                // below then clears the date.
                int days = Convert.ToInt32(cmdGetCal.Value);
                // The value counts days from 1970-01-01. For example, a value of 3 gives three
                // days after that start.
                comm.DASInfo.CalibrationDate = new DateTime(1970, 1, 1).AddDays(days);
            }
            catch (Exception ex)
            {
                // A device without this attribute raises StatusAttributeNotRegistered. That case
                // is expected and not logged.
                if (!ex.Message.Contains("StatusAttributeNotRegistered"))
                {
                    APILogger.Log(ex);
                }
                // Clears the date on any failure, so a value from an earlier read is not kept.
                comm.DASInfo.CalibrationDate = default(DateTime?);
            }
        }
    }
}
