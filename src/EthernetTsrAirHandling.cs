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
	/// TsrAir ethernet specific handling, constructor called by handler to serve requests for the tsrair device and communication.
	/// </summary>
	internal class EthernetTsrAirHandling : WinUSBTsrAirHandling
	{

        /// <summary>
        /// Reports a comm disconnect to the handler. It is subscribed on every comm this handler
        /// creates.
        /// </summary>
        void Com_OnDisconnected(object sender, EventArgs e)
        {
            _handler.ReportDisconnect(sender);
        }

		/// <summary>
		/// constructor with util mode indicator
		/// </summary>
		/// <param name="_utilMode"></param>
		public EthernetTsrAirHandling(bool _utilMode)
			: base(_utilMode)
		{}


		/// <summary>
		/// return the communiciation class for this tsrair ethernet device so the calling method can
		/// initialize a connection
		/// </summary>
		/// <returns>ICommunication</returns>
		public override ICommunication GetICommunication()
		{
            // Subscribes before returning so that disconnects are caught from the first use.
            EthernetTSRAIR ret = new EthernetTSRAIR();
            ret.OnDisconnected += new EventHandler(Com_OnDisconnected);
            return ret;
		}

		/// <summary>
		/// test whether a device is a tsrair ethernet device by safe cast to the ConnectedEthernet object
		/// </summary>
		/// <param name="dev"></param>
		/// <returns></returns>
		public override bool IsCorrectType(ConnectedDevice dev)
		{
			// Only ConnectedEthernetTSRAIR matches this handler.
			return dev.dev is ConnectedEthernetTSRAIR;
		}

		/// <summary>
		/// return the communication class directly from the device passed in.
		/// </summary>
		/// <param name="dev"></param>
		/// <returns></returns>
		public override ICommunication GetICommunication(ConnectedDevice dev)
		{
			// Valid only after IsCorrectType. Otherwise the as-cast gives null and this line
			// throws.
			return (dev.dev as ConnectedEthernetTSRAIR).Comm;
		}

		/// <summary>
		/// build and return a connected device based upon the communication passed in.
		/// </summary>
		/// <param name="comm"></param>
		/// <returns></returns>
		public override IConnectedDevice GetIConnectedDevice(ICommunication comm)
		{
			// A comm of the wrong type becomes null through the as-cast.
			return new ConnectedEthernetTSRAIR(comm as EthernetTSRAIR);
		}

        public IConnectedDevice GetIConnectedTSRAIRDevice(ICommunication comm)
        {
            // This builds the same wrapper as GetIConnectedDevice.
            return new ConnectedEthernetTSRAIR(comm as EthernetTSRAIR);
        }
		/// <summary>
		/// return what type of DAS this enum corresponds to 
		/// </summary>
		/// <returns></returns>
		public override ConnectedDevice.DASType GetDASType()
		{
            return ConnectedDevice.DASType.ETHERNET_TSRAIR;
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

			// Guards the comm cast and use below.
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
                // The version is read before the setup. A failure in either step triggers the
                // update-mode probe.
                ReadProtocolVersion(comm, name);
                SetupDASInfo(comm, name);

                return true;
            }
            catch (Exception ex)
            {
                // The probe can throw as well. This catch returns false.
                try
                {
                    APILogger.LogString("SliceHandling.QueryInformation exception: " + name);
                    APILogger.LogException(ex);

                    if (IsInUpdateMode(comm, name))
                    {
                        // Update-mode stub: empty module array and a fixed maximum, so zero
                        // modules rather than null.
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
        /// Updates DAS Info with calibration date.
        /// </summary>
        /// <param name="dev">dev</param>
        /// <param name="name">name</param>
        /// <returns>void</returns>
        protected override void SetupDASInfo(ICommunication dev, string name)
        {
            // The TsrAir setup fills DASInfo before the calibration date is written into it.
            WinUSBTsrAirHandling.ResetupDASInfo(dev, name, UtilityMode);
            ReadCalDates(dev);
        }

        
        /// <summary>
        /// Sets the calibration date, or null on failure. Exceptions are not passed on.
        /// </summary>
        protected override void ReadCalDates(ICommunication dev)
        {
            IDASCommunication comm = dev as IDASCommunication;
            // Without an IDASCommunication there is no DASInfo to write to.
            if(comm == null)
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
                // then clears the date.
                int days = Convert.ToInt32(cmdGetCal.Value);
                // The value counts days from 1970-01-01. For example, a value of 3 gives three
                // days after that start.
                comm.DASInfo.CalibrationDate = new DateTime(1970, 1, 1).AddDays(days);
            }
            catch (Exception ex)
            {
                // StatusAttributeNotRegistered means the device lacks the attribute. That case is
                // expected and not logged.
                if (!ex.Message.Contains("StatusAttributeNotRegistered"))
                {
                    APILogger.Log(ex);
                }
                // Clears the date on any failure so no earlier value survives.
                comm.DASInfo.CalibrationDate = default(DateTime?);
            }
        }
        
	}
}
