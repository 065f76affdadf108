using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using RALMEDEX.DASLib.Command.TDAS;
using RALMEDEX.DASLib.Service;

namespace RALMEDEX.DASLib.DASFactory
{
	/// <summary>
	/// Base for TDAS recorders: it builds module and memory info from the module query and can put
	/// in "UNKNOWN" placeholders when in utility mode.
	/// </summary>
	internal abstract class TDASSetup : IDeviceSetup
	{
		readonly bool UtilityMode = false;

		protected DeviceHandling _handler;

		public abstract Communication.ICommunication GetICommunication();
		public abstract Communication.ICommunication GetICommunication( ConnectedDevice dev );
		public abstract IConnectedDevice GetIConnectedDevice( Communication.ICommunication comm );
		public abstract bool IsCorrectType( ConnectedDevice dev );
		public abstract ConnectedDevice.DASType GetDASType();
		public abstract Guid GetGuid();
		#region Private and Protected Methods

        /// <summary>
        /// Fallback storage sizes in bytes, used when the memory query fails.
        /// </summary>
        public const int DEFAULTMEMORYSIZE_PRO = 16000000;
        public const int DEFAULTMEMORYSIZE_G5 = 47000000;
        public const int DEFAULTMEMORYSIZE_DIM = 2000000;
		public TDASSetup( bool _utilMode ) { UtilityMode = _utilMode; }
        /// <summary>
        /// Serial numbers with these prefixes get the loop position added, because their modules
        /// all report the same serial.
        /// </summary>
        private bool NeedsModuleIndex( string serialNumber )
        {
            return serialNumber.StartsWith("5M") || serialNumber.StartsWith("PI");
        }

		private void SetupDASInfo( Communication.ICommunication dev, string name )
		{
			var dasComm = dev as IDASCommunication;
			uint NUM_MODULES = 8;
			//Load information
			try
			{
				var query = new QueryModules( dev );
				query.SyncExecute();
				var serialNumber = new QuerySerialNumber(dev);
			    serialNumber.SyncExecute();
			    dev.SerialNumber = serialNumber.SerialNumber;
				dev.DASInfo = new RALMEDEX.DASLib.Communication.ICommunication_DASInfo(
					 query.SerialNumbers, query.FirmwareVersions );

				var resultInfo = new InfoResult();
				//USB always has 8 channel cubes
				resultInfo.NumberOfBridgeChannels = 8;
				resultInfo.MaxNumberOfModules = NUM_MODULES;
				resultInfo.OwningDAS = dasComm;
				var moduleList = new List<DASLib.Service.InfoResult.Module>();
				for ( var x = 0; x < query.SerialNumbers.Length; x++ )
				{
					//if we find one that is under our template, fill it in...
					//if not.. add it.
                    var moduleIndex = query.ModuleIndices[x] - 1;
                    // Fills gaps in the module indices with "EMPTY" modules, so each position in
                    // the list matches the reported index minus one; for example indices 1 and 3
                    // give a real module, an empty one, then a real one.
                    while(moduleIndex > moduleList.Count)
                    {
                        moduleList.Add(new DASLib.Service.InfoResult.Module());
                        int index = moduleList.Count - 1;
                        moduleList[index].SerialNumber = "EMPTY";
                        moduleList[index].TypeOfModule = DASLib.Service.InfoResult.Module.ModuleType.Empty;
                        moduleList[index].NumberOfChannels = 8;
                        moduleList[index].NumberOfBytesPerSampleClock = 1;	// does not matter, none
                        moduleList[index].MaxEventStorageSpaceInBytes = (ulong)(DEFAULTMEMORYSIZE_DIM);
                        moduleList[index].SupportedModes = new DAS.Concepts.Test.Module.RecordingMode[] 
                        { DAS.Concepts.Test.Module.RecordingMode.SampleRate,			// enable search on samrate
                        DAS.Concepts.Test.Module.RecordingMode.DualRate };
                        moduleList[index].OwningInfoResult = resultInfo;
                        moduleList[index].ModuleArrayIndex = index;
                    }
					// Adds the slot for this module, so index2 should equal the last position; if
					// the indices are not increasing, the slot being set and the slot added are
					// not the same.
					moduleList.Add(new DASLib.Service.InfoResult.Module());
					var index2 = query.ModuleIndices[x] - 1;

					moduleList[index2].ModuleArrayIndex = index2;
					moduleList[index2].OwningInfoResult = resultInfo;
					moduleList[index2].NumberOfChannels = 8;
					moduleList[index2].SerialNumber = query.SerialNumbers[x];
					// 5MM TDAS up to now has bogus HW version, and Serials are same for all modules.
					// Need the module InfoResult to distinguish each cube.
					if ( NeedsModuleIndex( moduleList[index2].SerialNumber ) )
						moduleList[index2].SerialNumber += x.ToString();
					moduleList[index2].FirmwareVersion = query.FirmwareVersions[x];
					moduleList[index2].SupportedModes = new DAS.Concepts.Test.Module.RecordingMode[] 
                        { DAS.Concepts.Test.Module.RecordingMode.SampleRate,			// enable search on samrate
                        DAS.Concepts.Test.Module.RecordingMode.DualRate };

					if ( query.SerialNumbers[x].Contains( "TOM" ) )
					{
						moduleList[index2].TypeOfModule = DASLib.Service.InfoResult.Module.ModuleType.TOM;
						moduleList[index2].MaxEventStorageSpaceInBytes = (ulong)(DEFAULTMEMORYSIZE_DIM);
						    // constants from the spec, not explained, but need to match DS
                            moduleList[index2].NumberOfBytesPerSampleClock = 2;
						moduleList[index2].NumberOfChannels = 16;	// for the online split into 16 buffers
					}
                    else if (query.SerialNumbers[x].Contains( "DIM" ) )
                    {
                        moduleList[index2].TypeOfModule = DASLib.Service.InfoResult.Module.ModuleType.DIM;
                        moduleList[index2].MaxEventStorageSpaceInBytes = (ulong)(DEFAULTMEMORYSIZE_DIM);
                            // constants from the spec, not explained, but need to match DS
                        moduleList[index2].NumberOfBytesPerSampleClock = 2;
                    }
					else if ( query.SerialNumbers[x].StartsWith( "5M" ) )
					{
						//G5 does not report correctly in module info, so stick in the G5 number here - test HW.
						moduleList[index2].TypeOfModule = DASLib.Service.InfoResult.Module.ModuleType.Slice;
						// For 5M units the memory and bytes per sample clock are set at device
						// level rather than per module.
						resultInfo.MaxEventStorageSpaceInBytes = (ulong)(DEFAULTMEMORYSIZE_G5);
						resultInfo.NumberOfBytesPerSampleClock = 2;	// constants from the spec, not explained, but need to match DS
					}
					else
					{
						moduleList[index2].TypeOfModule = DASLib.Service.InfoResult.Module.ModuleType.Ribeye;
						moduleList[index2].MaxEventStorageSpaceInBytes = (ulong)(DEFAULTMEMORYSIZE_PRO);
						// Note G5 was modified to send correct memory and sample clock in query module info
						// it had been wrong to be backwards compatible with these bogus values during RTI tests.
						moduleList[index2].NumberOfBytesPerSampleClock = 2; // constants from the spec, not explained, but need to match DS					
					}

					try
					{
						// we don't like exceptions thrown back into the constructor... catching all of these.
						var query_mem = new QueryMemoryCommand(dev, 120000);
					    query_mem.ModuleIndex = moduleList[index2].ModuleArrayIndex;
						query_mem.SyncExecute();
						if ( moduleList[index2].TypeOfModule == Service.InfoResult.Module.ModuleType.Slice )
						{
							resultInfo.MaxEventStorageSpaceInBytes = query_mem.AvailableRamBytes;
							// A Slice module takes its memory and sample clock size from device
							// level, so the module value is cleared; XML output cannot hold both.
							resultInfo.NumberOfBytesPerSampleClock = 2;	// constants from the spec, not explained, but need to match DS
							moduleList[index2].NumberOfBytesPerSampleClock = null; // clear the number or it puts XML malformed - can't have both
						}
						else
						{
							moduleList[index2].MaxEventStorageSpaceInBytes = query_mem.AvailableRamBytes;
						}
					}
					catch ( Exception e )
					{
						Utilities.Logging.APILogger.Log( "Exception getting available memory, will use defaults", e );
						// chances are it is a system with TOM.
					}
				}

				resultInfo.Modules = moduleList.ToArray();

				dasComm.DASInfo = resultInfo;
			}
			catch ( Exception e )
			{
				Utilities.Logging.APILogger.LogString("TDASSetup.SetupDASInfo exception: " + name);
				Utilities.Logging.APILogger.LogException(e);

				// Outside utility mode the error goes to QueryInformation; in utility mode the
				// device stays usable with "UNKNOWN" info and no modules.
				if ( !UtilityMode ) throw;
				//couldn't query modules
				dev.FirmwareVersion = "UNKNOWN";
				dasComm.SerialNumber = "UNKNOWN";

				dev.DASInfo = new RALMEDEX.DASLib.Communication.ICommunication_DASInfo();
				dev.DASInfo.SerialNumbers = new string[] { dasComm.SerialNumber };
				dev.DASInfo.FirmwareVersions = new string[] { dev.FirmwareVersion };

				var resultInfo = new InfoResult();
				resultInfo.MaxNumberOfModules = NUM_MODULES;
				resultInfo.NumberOfBytesPerSampleClock = 0;
				resultInfo.MaxEventStorageSpaceInBytes = 0;
				resultInfo.OwningDAS = dasComm;
				resultInfo.Modules = new InfoResult.Module[] { };
				dasComm.DASInfo = resultInfo;
			}
		}

		/// <summary>
		/// Sets the protocol version in the communication object
		/// </summary>
		/// <param name="dev"></param>
		/// <param name="name"></param>
		private void ReadProtocolVersion( Communication.ICommunication dev, string name )
		{
			// TDAS is always treated as protocol version 1; the name argument is not used.
			dev.ProtocolVersion = 1;
		}

		private bool IsInUpdateMode( Communication.ICommunication dev, string name )
		{
			// TDAS never reports update mode, so QueryInformation returns false whenever a query
			// fails.
			return false;
		}

		#endregion
		/// <summary>
		/// True on success; false on bad input or when SetupDASInfo throws, which happens only
		/// outside utility mode.
		/// </summary>
		public bool QueryInformation( ConnectedDevice dev )
		{
			if ( dev == null || dev.dev == null || string.IsNullOrEmpty( dev.dev.ConnectString ) )
			{
				Utilities.Logging.APILogger.LogString("TDASSetup.QueryInformation: Invalid parameter passed1");
				return false;
			}
			if ( !( dev.dev is IConnectedDAS ) || !( ( dev.dev as IConnectedDAS ).dasComm is Communication.ICommunication) || ( dev.dev as IConnectedDAS ).dasComm == null )
			{
				Utilities.Logging.APILogger.LogString("TDASSetup.QueryInformation: Invalid parameter passed2");
				return false;
			}
			Communication.ICommunication comm = ( dev.dev as IConnectedDAS ).dasComm as Communication.ICommunication;

			string connectString = dev.dev.ConnectString;

			try
			{
				Utilities.Logging.APILogger.LogString("SliceHandling.QueryInformation: " + connectString);
				ReadProtocolVersion(comm, connectString);
				SetupDASInfo(comm, connectString);

				return true;
			}
			catch ( Exception exec )
			{
				try
				{
					Utilities.Logging.APILogger.LogString("SliceHandling.QueryInformation exception: " + connectString);
					Utilities.Logging.APILogger.LogException(exec);
					// Always false, so this branch is never taken.
					if ( IsInUpdateMode( comm, connectString ) )
					{
						InfoResult resultInfo = new InfoResult();
						resultInfo.MaxNumberOfModules = 10;
						resultInfo.Modules = new InfoResult.Module[] { };
                        ((dev.dev as IConnectedDAS).dasComm as IInformation).DASInfo = resultInfo;
						dev.InUpdateMode = true;
						return true;
					}
					return false;
				}
				catch ( Exception ignore )
				{
					Utilities.Logging.APILogger.LogString("DASFactory.QuerySliceInformation.EX exception: " + dev.dev.ConnectString);
					Utilities.Logging.APILogger.LogException(ignore);
					return false;
				}
			}
		}

		public virtual int GetProductID()
		{
			return 0;
		}

		public virtual string GetProductIDString()
		{
			return string.Empty;
		}

		public virtual void SetHandler( DeviceHandling handler )
		{
			this._handler = handler;
		}
	}

	/// <summary>
	/// Ethernet TDAS setup; disconnects are passed to _handler, which SetHandler must set first.
	/// </summary>
	internal class TDASEthernetSetup : TDASSetup
	{
		public override Communication.ICommunication GetICommunication()
		{
			var ret = new Service.EthernetTDAS();
			ret.OnDisconnected += et_OnDisconnected;
			return ret;
		}
		void et_OnDisconnected( object sender, EventArgs e )
		{
			_handler.ReportDisconnect(sender);
		}
		public override Communication.ICommunication GetICommunication( ConnectedDevice dev )
		{
			// Throws InvalidCastException if dev.dev is not a ConnectedEthernetTDAS.
			return ( ( ConnectedEthernetTDAS )dev.dev ).Comm;
		}

		public override IConnectedDevice GetIConnectedDevice( Communication.ICommunication comm )
		{
			return new ConnectedEthernetTDAS( ( Service.EthernetTDAS ) comm );
		}

		public override bool IsCorrectType( ConnectedDevice dev )
		{
			return dev.dev is ConnectedEthernetTDAS;
		}

		public override ConnectedDevice.DASType GetDASType()
		{
			return ConnectedDevice.DASType.ETHERNET_TDAS;
		}

		public override Guid GetGuid()
		{
			return Guid.Empty;
		}

		public TDASEthernetSetup(bool bInUtilityMode) : base(bInUtilityMode) { }
	}
}
