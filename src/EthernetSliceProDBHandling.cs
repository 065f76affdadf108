/*
 * Adapts the WinUSBSlice6Handling base to SliceProDB units on Ethernet. It builds
 * EthernetSliceProDB communication objects with disconnects forwarded to the device handler, and
 * it wraps or unwraps them through ConnectedEthernetSliceProDB. QueryInformation validates the
 * device, reads the protocol version and runs SetupDASInfo, which refreshes DAS info and then
 * fills the calibration date from the SliceProDB system attribute. When that sequence throws, a
 * unit in update mode is still reported as queried with no modules; any other case returns false.
 */
using System;
using RALMEDEX.DASLib.Command.SLICE;
using RALMEDEX.DASLib.Service;
using RALMEDEX.DASLib.Command.SLICE.AttributeTypes;

namespace RALMEDEX.DASLib.DASFactory
{
    class EthernetSliceProDBHandling : WinUSBSlice6Handling
    {
        public EthernetSliceProDBHandling( bool _utilMode ) : base( _utilMode ) { }
        public override Communication.ICommunication GetICommunication()
        {
            Service.EthernetSliceProDB ret = new Service.EthernetSliceProDB();
            // Only objects created here get the disconnect hook; the overload taking a
            // ConnectedDevice returns the stored object as is.
            ret.OnDisconnected += Com_OnDisconnected;
            return ret;
        }
        private void Com_OnDisconnected( object sender, EventArgs e )
        {
            // Forwards the sender, which is the communication object that lost its link, to the
            // handler held by the base class.
            _handler.ReportDisconnect(sender);
        }

        public override Communication.ICommunication GetICommunication( ConnectedDevice dev )
        {
            return ( ( ConnectedEthernetSliceProDB )dev.dev ).Comm;
        }

        public override IConnectedDevice GetIConnectedDevice( Communication.ICommunication comm )
        {
            return new ConnectedEthernetSliceProDB( ( Service.EthernetSliceProDB ) comm );
        }

        public IConnectedDevice GetIConnectedSDBDevice( Communication.ICommunication comm )
        {
            // Identical to GetIConnectedDevice and not an override, so only callers holding this
            // concrete type reach it; a non-EthernetSliceProDB comm throws on the cast.
            return new ConnectedEthernetSliceProDB( ( Service.EthernetSliceProDB ) comm );
        }

        public override bool IsCorrectType( ConnectedDevice dev )
        {
            return dev.dev is ConnectedEthernetSliceProDB;
        }

        public override ConnectedDevice.DASType GetDASType()
        {
            return ConnectedDevice.DASType.ETHERNET_SLICEPRODB;
        }

        public override Guid GetGuid()
        {
            return Guid.Empty;
        }

        public override bool QueryInformation(ConnectedDevice dev)
        {
            if (dev == null || dev.dev == null || string.IsNullOrEmpty(dev.dev.ConnectString))
            {
                Utilities.Logging.APILogger.LogString("SliceHandling.QueryInformation: Invalid parameter passed1");
                return false;
            }
            if (!(dev.dev is IConnectedDAS) || !((dev.dev as IConnectedDAS).dasComm is Communication.ICommunication) || (dev.dev as IConnectedDAS).dasComm == null)
            {
                Utilities.Logging.APILogger.LogString("SliceHandling.QueryInformation: Invalid parameter passed2");
                return false;
            }
            Communication.ICommunication comm = (dev.dev as IConnectedDAS).dasComm as Communication.ICommunication;

            string connectString = dev.dev.ConnectString;

            try
            {
                Utilities.Logging.APILogger.LogString("SliceHandling.QueryInformation: " + connectString);
                ReadProtocolVersion( comm, connectString );
                SetupDASInfo(comm, connectString);

                return true;
            }
            catch (Exception exec)
            {
                try
                {
                    Utilities.Logging.APILogger.LogString("SliceHandling.QueryInformation exception: " + connectString);
                    Utilities.Logging.APILogger.LogException(exec);
                    // Recovery after a failed query: update mode yields true with an empty module
                    // array and InUpdateMode set, and anything thrown here, such as dasComm not
                    // being a Service.IInformation, returns false from the inner catch.
                    if (IsInUpdateMode(comm, connectString))
                    {
                        Service.InfoResult resultInfo = new Service.InfoResult();
                        resultInfo.MaxNumberOfModules = 10;
                        resultInfo.Modules = new Service.InfoResult.Module[] { };
                        ((dev.dev as IConnectedDAS).dasComm as Service.IInformation).DASInfo = resultInfo;
                        dev.InUpdateMode = true;
                        return true;
                    }
                    return false;
                }
                catch (Exception ignore)
                {
                    Utilities.Logging.APILogger.LogString("DASFactory.QuerySliceInformation.EX exception: " + dev.dev.ConnectString);
                    Utilities.Logging.APILogger.LogException(ignore);
                    return false;
                }
            }
        }

        protected override void SetupDASInfo(Communication.ICommunication dev, string name)
        {
            ResetupDASInfo( dev, name, UtilityMode );
            // The calibration date is read last, writing into the DASInfo that ResetupDASInfo has
            // just set up.
            ReadCalDates( dev );
        }

        protected override void ReadCalDates( Communication.ICommunication dev )
        {
            var dasComm = dev as IDASCommunication;
            // Without IDASCommunication there is no DASInfo to hold a date, so the method returns
            // before any query.
            if ( dasComm == null )
                return;

			try
			{
				var sys = new QuerySystemAttributeSLICEPRODB( dev );
				sys.Key = SystemAttributesSLICEPRODB.CalDate;
				sys.SyncExecute();
                var val = Convert.ToInt32( sys.Value );
                // The value is a day count added to the 1970 base date; for example, 31 lands one
                // month after it, and a value ToInt32 cannot convert throws into the catch.
                dasComm.DASInfo.CalibrationDate = new DateTime( 1970, 1, 1 ).AddDays( val );

			}
			catch ( Exception X )
			{
				// StatusAttributeNotRegistered failures are not logged, but any failure sets
				// CalibrationDate to null so no stale date survives.
				if ( !X.Message.Contains( "StatusAttributeNotRegistered" ) )
					Utilities.Logging.APILogger.Log( X );
				dasComm.DASInfo.CalibrationDate = null;
			}
        }
    }
}
