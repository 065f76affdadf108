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
	/// PowerPro ethernet specific handling, constructor called by handler to serve requests for the powerpro device and communication.
	/// </summary>
	internal class EthernetPowerProHandling : WinUSBSlice6Handling
	{

        /// <summary>
        /// Reports a comm disconnect to the handler. It is wired to each comm created below.
        /// </summary>
        void Com_OnDisconnected(object sender, EventArgs e)
        {
            _handler.ReportDisconnect(sender);
        }

		/// <summary>
		/// constructor with util mode indicator
		/// </summary>
		/// <param name="_utilMode"></param>
		public EthernetPowerProHandling(bool _utilMode) : base(_utilMode) { }


		/// <summary>
		/// return the communiciation class for this powerpro ethernet device so the calling method can
		/// initialize a connection
		/// </summary>
		/// <returns>ICommunication</returns>
		public override ICommunication GetICommunication()
		{
            // The handler subscribes before returning, so disconnects are caught from the first
            // use.
            EthernetPowerPro ret = new EthernetPowerPro();
            ret.OnDisconnected += new EventHandler(Com_OnDisconnected);
            return ret;
		}

		/// <summary>
		/// test whether a device is a powerpro ethernet device by safe cast to the ConnectedEthernet object
		/// </summary>
		/// <param name="dev"></param>
		/// <returns></returns>
		public override bool IsCorrectType(ConnectedDevice dev)
		{
            // Only ConnectedEthernetPowerPro matches.
            return dev.dev is ConnectedEthernetPowerPro;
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
            return (dev.dev as ConnectedEthernetPowerPro).Comm;
		}

		/// <summary>
		/// build and return a connected device based upon the communication passed in.
		/// </summary>
		/// <param name="comm"></param>
		/// <returns></returns>
		public override IConnectedDevice GetIConnectedDevice(ICommunication comm)
		{
            // A comm that is not an EthernetPowerPro reaches the wrapper as null.
            return new ConnectedEthernetPowerPro(comm as EthernetPowerPro);
		}

        public IConnectedDevice GetIConnectedSDBDevice(ICommunication comm)
        {
            // Builds a ConnectedEthernetSDB from an EthernetSliceDB comm, not a PowerPro one.
            return new ConnectedEthernetSDB(comm as EthernetSliceDB);
        }
		/// <summary>
		/// return what type of DAS this enum corresponds to 
		/// </summary>
		/// <returns></returns>
		public override ConnectedDevice.DASType GetDASType()
		{
            return ConnectedDevice.DASType.ETHERNET_POWERPRO;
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
			// Rejects a missing device or connect string before any I/O.
			if (dev == null || dev.dev == null || String.IsNullOrEmpty(dev.dev.ConnectString))
			{
				APILogger.LogString("SliceHandling.QueryInformation: Invalid parameter passed1");
				return false;
			}

			// Checks that a usable comm exists before the cast below and the device commands.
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
                // The version read comes first. Any exception from it or from the setup goes to
                // the update-mode check.
                ReadProtocolVersion(comm, name);
                SetupDASInfo(comm, name);

                return true;
            }
            catch (Exception ex)
            {
                // Contains exceptions from the update-mode probe and returns false.
                try
                {
                    APILogger.LogString("SliceHandling.QueryInformation exception: " + name);
                    APILogger.LogException(ex);

                    if (IsInUpdateMode(comm, name))
                    {
                        // Stub info for update mode: no modules (empty, not null) and a fixed
                        // maximum.
                        var newDASInfo = new InfoResult();

                        newDASInfo.MaxNumberOfModules = 10;
                        newDASInfo.Modules = new InfoResult.Module[0];

                        (dev.dev as IConnectedDAS).dasComm.DASInfo = newDASInfo;
                        dev.InUpdateMode = true;
                        // True keeps the update-mode device listed.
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
        /// Updates DAS Info with calibration date.
        /// </summary>
        /// <param name="dev">dev</param>
        /// <param name="name">name</param>
        /// <returns>void</returns>
        protected override void SetupDASInfo(ICommunication dev, string name)
        {
            // Module setup runs first, then the calibration date is written into the DASInfo it
            // prepared.
            WinUSBSlice6Handling.ResetupDASInfo(dev, name, UtilityMode);
            ReadCalDates(dev);
        }

        /// <summary>
        /// Sets DASInfo.CalibrationDate from the device, or to null if the read fails. Exceptions
        /// stay inside this method.
        /// </summary>
        protected override void ReadCalDates(ICommunication dev)
        {
            IDASCommunication comm = dev as IDASCommunication;
            // Without an IDASCommunication there is no DASInfo to update.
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
                // A device without this attribute raises StatusAttributeNotRegistered, which is
                // expected and not logged.
                if (!ex.Message.Contains("StatusAttributeNotRegistered"))
                {
                    APILogger.Log(ex);
                }
                // On any failure the date is cleared, so no stale date remains.
                comm.DASInfo.CalibrationDate = default(DateTime?);
            }
        }

    }
}
