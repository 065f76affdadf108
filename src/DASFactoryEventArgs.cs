/*
 * Carries the state of one device-factory notification as three independent flag enums: a device
 * was added or removed, all updates finished, and the distributor disconnected. The default
 * constructor sets all three to None. The copy constructor copies each value, and since they are
 * enums the copy does not change when the original does.
 */
using System;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Windows.Forms;
using System.Xml.XPath;
using RALMEDEX.DASLib.Command;
using RALMEDEX.DASLib.Command.TDAS;
using RALMEDEX.DASLib.Communication;
using RALMEDEX.DASLib.Connection;
using RALMEDEX.DASLib.Connection.USBFramework;
using RALMEDEX.DASLib.Connection.USBFramework.FileIODeclarations;
using RALMEDEX.DASLib.Exceptions;
using RALMEDEX.DASLib.Service;
using RALMEDEX.Utilities.Logging;
using RALMEDEX.DASLib.DASResource;

namespace RALMEDEX.DASLib.DASFactory
{
    public partial class DASFactoryEventArgs : EventArgs
    {
        public DASFactoryEventArgs.DASDeviceAdded DevAdded { get; set; }

        public DASFactoryEventArgs.AllUpdatesFinished UpdateFinished { get; set; }

        public DASFactoryEventArgs.DistributorDisconnected DistributorDisConnected { get; set; }

        /// <summary>
        /// Added and Removed are separate bits under Flags, so a combined value of 3 would mean
        /// both.
        /// </summary>
        [Flags]
        public enum DASDeviceAdded
        {
            None = 0,
            Added = 1,
            Removed = 2,
        }


        [Flags]
        public enum AllUpdatesFinished
        {
            None = 0,
            Finished = 1,
        }

        [Flags]
        public enum DistributorDisconnected
        {
            None = 0,
            Disconnected = 1,
        }



		/// <summary>
		/// Construct a DASFactoryEventArgs object
		/// </summary>
		public DASFactoryEventArgs()
		{
			DevAdded = DASFactoryEventArgs.DASDeviceAdded.None;
			UpdateFinished = DASFactoryEventArgs.AllUpdatesFinished.None;
			DistributorDisConnected = DASFactoryEventArgs.DistributorDisconnected.None;
		}



		/// <summary>
		/// orig must not be null; its three values are read directly.
		/// </summary>
		public DASFactoryEventArgs(DASFactoryEventArgs orig)
		{
			DevAdded = orig.DevAdded;
			UpdateFinished = orig.UpdateFinished;
			DistributorDisConnected = orig.DistributorDisConnected;
		}
    }

    public delegate void DASFactoryEventHandler(object sender, DASFactoryEventArgs e);

}
