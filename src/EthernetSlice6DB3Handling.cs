/*
 * Adapts the WinUSBSlice6Handling base to Slice6DB3 units reached over Ethernet. Each
 * communication object it creates has its disconnect event routed to the device handler, and
 * existing objects are recovered from the ConnectedEthernetSlice6DB3 wrapper. QueryInformation
 * reads the protocol version, then SetupDASInfo fills DAS info and afterwards reads the
 * calibration date from a system attribute. If that sequence throws and the unit reports update
 * mode, the device is flagged and given an empty module list; otherwise the query returns false.
 */
using System;
using RALMEDEX.DASLib.Command.SLICE;
using RALMEDEX.DASLib.Service;
using RALMEDEX.DASLib.Command.SLICE.AttributeTypes;

namespace RALMEDEX.DASLib.DASFactory
{
    class EthernetSlice6DB3Handling : WinUSBSlice6Handling
    {
        public EthernetSlice6DB3Handling( bool _utilMode ) : base( _utilMode ) { }
        public override Communication.ICommunication GetICommunication()
        {
            Service.EthernetSlice6DB3 ret = new Service.EthernetSlice6DB3();
            // The subscription happens only here, at creation; GetICommunication(dev) just returns
            // the stored object without subscribing again.
            ret.OnDisconnected += Com_OnDisconnected;
            return ret;
        }
        private void Com_OnDisconnected( object sender, EventArgs e )
        {
            // Passes the disconnected communication object, received as sender, on to the handler
            // held by the base class.
            _handler.ReportDisconnect(sender);
        }

        public override Communication.ICommunication GetICommunication( ConnectedDevice dev )
        {
            return ( ( ConnectedEthernetSlice6DB3 )dev.dev ).Comm;
        }

        public override IConnectedDevice GetIConnectedDevice( Communication.ICommunication comm )
        {
            return new ConnectedEthernetSlice6DB3( ( Service.EthernetSlice6DB3 ) comm );
        }

        public IConnectedDevice GetIConnectedSDBDevice( Communication.ICommunication comm )
        {
            // Same wrapping as GetIConnectedDevice; it is not an override, so it is reached only
            // through this concrete type.
            return new ConnectedEthernetSlice6DB3( ( Service.EthernetSlice6DB3 ) comm );
        }

        public override bool IsCorrectType( ConnectedDevice dev )
        {
            return dev.dev is ConnectedEthernetSlice6DB3;
        }

        public override ConnectedDevice.DASType GetDASType()
        {
            return ConnectedDevice.DASType.ETHERNET_SLICE6DB3;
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
                    // On failure, update mode turns the query into a success with no modules and
                    // InUpdateMode set. An exception raised here, such as dasComm not being a
                    // Service.IInformation, ends in the inner catch and returns false.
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
            // Runs after ResetupDASInfo because it writes CalibrationDate into dasComm.DASInfo as
            // that call leaves it.
            ReadCalDates( dev );
        }

        protected override void ReadCalDates( Communication.ICommunication dev )
        {
            var dasComm = dev as IDASCommunication;
            // A communication object without IDASCommunication has no DASInfo to update, so the
            // date is left untouched.
            if ( dasComm == null )
                return;

            try
            {
                var sys = new QuerySystemAttributeSLICE6DB( dev );
                sys.Key = SystemAttributesSLICE6DB.CalDate;
                sys.SyncExecute();
                var val = Convert.ToInt32( sys.Value );
                // The attribute counts days from the 1970 base date, so a value of 365 moves it
                // exactly one year forward; a non-numeric value makes ToInt32 throw into the
                // catch.
                dasComm.DASInfo.CalibrationDate = new DateTime( 1970, 1, 1 ).AddDays( val );

            }
            catch ( Exception X )
            {
                // Failures mentioning StatusAttributeNotRegistered go unlogged, but every failure
                // still clears the date to null rather than keeping an older value.
                if ( !X.Message.Contains("StatusAttributeNotRegistered" ))
                    Utilities.Logging.APILogger.Log( X );
                dasComm.DASInfo.CalibrationDate = null;
            }
        }
    }
}
