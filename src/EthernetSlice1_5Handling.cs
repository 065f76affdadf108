/*
 * Adapts the WinUSBSlice1_5Handling base to Slice1_5 units reached over Ethernet: it creates the
 * Ethernet communication object, wraps it in the matching connected-device type and recognizes
 * devices by that type. QueryInformation reads the protocol version and then fills DAS info
 * through ResetupDASInfo with the utility-mode flag. If either step throws and the unit reports
 * update mode, the device is kept with an empty module list instead.
 */
using System;
using RALMEDEX.DASLib.Command.SLICE;
using RALMEDEX.DASLib.Service;
using RALMEDEX.DASLib.Command.SLICE.AttributeTypes;
using RALMEDEX.DASLib.Communication;


namespace RALMEDEX.DASLib.DASFactory
{
    class EthernetSlice1_5Handling : WinUSBSlice1_5Handling
    {
        public EthernetSlice1_5Handling( bool _utilMode ) : base( _utilMode ){ }
        public override Communication.ICommunication GetICommunication()
        {
            return new Service.EthernetSlice1_5();
        }

        public override Communication.ICommunication GetICommunication( ConnectedDevice dev )
        {
            // Hard cast: any wrapper other than ConnectedEthernetSlice1_5 throws
            // InvalidCastException, so callers test IsCorrectType first.
            return ( ( ConnectedEthernetSlice1_5 )dev.dev ).Comm;
        }

        public override IConnectedDevice GetIConnectedDevice( Communication.ICommunication comm )
        {
            return new ConnectedEthernetSlice1_5( ( Service.EthernetSlice1_5 ) comm );
        }

        public IConnectedDevice GetIConnectedSDBDevice( Communication.ICommunication comm )
        {
            // Wraps an EthernetSliceDB link rather than an EthernetSlice1_5 one; comm must be a
            // Service.EthernetSliceDB or the cast throws.
            return new ConnectedEthernetSDB( ( Service.EthernetSliceDB ) comm );
        }

        public override bool IsCorrectType( ConnectedDevice dev )
        {
            return dev.dev is ConnectedEthernetSlice1_5;
        }

        public override ConnectedDevice.DASType GetDASType()
        {
            return ConnectedDevice.DASType.ETHERNET_SLICE1_5;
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
                // Any exception from these two calls lands in the catch below instead of reaching
                // the caller.
                ReadProtocolVersion(comm, connectString);
                SetupDASInfo(comm, connectString);

                return true;
            }
            catch (Exception exec)
            {
                try
                {
                    Utilities.Logging.APILogger.LogString("SliceHandling.QueryInformation exception: " + connectString);
                    Utilities.Logging.APILogger.LogException(exec);
                    // If the unit reports update mode, the query still succeeds with a module-less
                    // InfoResult and InUpdateMode set; otherwise the original failure yields
                    // false.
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
                    // Failures during recovery are logged and yield false; this includes the null
                    // dereference when dasComm is not a Service.IInformation.
                    Utilities.Logging.APILogger.LogString("DASFactory.QuerySliceInformation.EX exception: " + dev.dev.ConnectString);
                    Utilities.Logging.APILogger.LogException(ignore);
                    return false;
                }
            }
        }

        protected override void SetupDASInfo(Communication.ICommunication dev, string name)
        {
            // Unlike the Slice6DB3 and SliceProDB Ethernet handlers, no calibration date is read
            // here.
            ResetupDASInfo( dev, name, UtilityMode );
        }
    }
}
