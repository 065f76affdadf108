using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using RALMEDEX.DASLib.Communication;
using System.Windows.Forms;
using RALMEDEX.DASLib.Connection.USBFramework;
using RALMEDEX.DASLib.Service;
using RALMEDEX.DASLib.Command.TDAS;
using RALMEDEX.Utilities.Logging;
using RALMEDEX.DASLib.DASResource;

namespace RALMEDEX.DASLib.DASFactory
{
    /// <summary>
    /// USB handler. Plug events only queue a rescan, and the rescan compares the device paths
    /// Windows lists for the GUID against the known devices.
    /// </summary>
    internal class WinUSBHandling : WindowsNotification
	{
        /// <summary>
        /// This is the maximum time to wait when trying to connect to a WinUSB instrument
        /// </summary>
        public int ConnectWinUSBTimeout { get; set; }

        private IDeviceSetup deviceHandler { get; set; }

        public WinUSBHandling(DASFactory _factory, UpdateFinishedEventHandler _SerialUpdateFinished, IDeviceSetup _deviceHandler) :
            base(_factory, _SerialUpdateFinished, _deviceHandler.GetGuid())
        {
            deviceHandler = _deviceHandler;
            // Allows 60 s for a USB instrument to connect, against 15 s for Ethernet.
            ConnectWinUSBTimeout = 60000;
        }

        /// <summary>
        /// This method handles the event when a USB device has been inserted into one of the ports of the system.
        /// It queues a connect update to re-scan the port to make sure our connection list of valid and connected
        /// devices is still valid.  We don't know ahead of time if the inserted device is a TDAS or not, so this 
        /// method doesn't assume that.
        /// </summary>
		protected override void NotificationDeviceArrived(ref Message m)
		{
			try
			{
                APILogger.LogString("WinUSBArrived: A device has been connected");
                // Device type is not checked here. Every arrival for the GUID queues a full
                // connect rescan.
                SerialUpdateActionQueue.EnqueueConnect();
            }
			catch (Exception e)
			{
				// Runs on the UI thread of the notification form, so a failure shows a blocking
				// message box.
				DialogResult results = System.Windows.Forms.MessageBox.Show(Strings.DASFactory_WinUSBArrivedFailed + e.Message, "Error");
				APILogger.Log("MessageBox", Strings.DASFactory_WinUSBArrivedFailed, e, results);
			}
            finally
            {

                APILogger.LogString("WinUSBArrived: Exit");
            }
		}

        /// <summary>
        /// This method handles the event when a USB device has been removed from one of the ports of the system.
        /// It queues a disconnect update to re-scan the ports to see if the removed device was one of our
        /// instruments.
        /// </summary>
		protected override void NotificationDeviceRemoved(ref Message m)
		{
			try
			{
                APILogger.LogString("WinUSBRemoved: A device has been disconnected");
                SerialUpdateActionQueue.EnqueueDisconnect();
            }
			catch (Exception e)
			{
				DialogResult results = System.Windows.Forms.MessageBox.Show(Strings.DASFactory_WinUSBRemovedFailed + e.Message, "Error");
				APILogger.Log("MessageBox", Strings.DASFactory_WinUSBRemovedFailed, e, results);
			}
            finally
            {

                APILogger.LogString("WinUSBRemoved: Exit");
            }
		}

        /// <summary>
        /// Throws if the same path appears twice. GetListOfConnectedDevices already removes
        /// duplicates ignoring case, so only paths that are exactly equal can still show up as
        /// duplicates.
        /// </summary>
        private void CheckForConnectedWinUSBDups()
        {
            var connected = this.GetListOfConnectedDevices();
            if (connected.Count != connected.Distinct().Count())
            {
                var builder = new StringBuilder();
                foreach (var item in connected)
                {
                    builder.AppendLine(item);
                }
                APILogger.LogString("CheckForConnectedWinUSBDups: Connected WinUSB contain duplicates" + Environment.NewLine + builder.ToString());
                throw new Exception("CheckForConnectedWinUSBDups: Connected WinUSB contain duplicates");
            }
        }

        /// <summary>
        /// Returns the distinct device paths currently present for this handler's device interface GUID.
        /// </summary>
        private List<string> GetListOfConnectedDevices()
        {
            var ret = new List<string>();
            // At most 128 paths are collected. Unused slots stay null and are skipped.
            string[] AllWinUSBDevicePathNames = new string[128];
            try
            {
                if (!MyDeviceManagement.FindDeviceFromGuid(deviceHandler.GetGuid(), ref AllWinUSBDevicePathNames))
                {
                    return ret;
                }
            }
            catch
            {

                return ret;
            }
            for (int i = 0; i < AllWinUSBDevicePathNames.Length; i++)
            {
                if (string.IsNullOrEmpty(AllWinUSBDevicePathNames[i]))
                {
                    continue;
                }

                // Paths are compared ignoring case, so paths that differ only in letter case count
                // as one device.
                if (ret.Find(str => str.Equals(AllWinUSBDevicePathNames[i], StringComparison.OrdinalIgnoreCase)) == null)
                {
                    ret.Add(AllWinUSBDevicePathNames[i]);

                }
            }
            return ret;
        }

        protected override void UpdateConnectedDevices()
        {
            ConnectNewDevices(
                ()=> {
                    this.CheckForConnectedWinUSBDups();
                    return this.GetListOfConnectedDevices();
                },
                ()=> {
                    return this.GetConnectedStrings();
                },
                deviceHandler.GetICommunication,
                deviceHandler.GetIConnectedDevice,
                deviceHandler.GetDASType(),
                deviceHandler,
                ConnectWinUSBTimeout);
        }

        protected override void UpdateDisconnectedDevices()
        {
            DisconnectRemovedDevices(
               () =>
                {
                    return this.GetListOfConnectedDevices();
                },
                (dev) => {
                    return deviceHandler.IsCorrectType(dev);
                },
                (dev) => {
                    return deviceHandler.GetICommunication(dev);
                },
                deviceHandler.GetDASType(),
                ConnectWinUSBTimeout);
        }

        public override void UpdateDeviceSetups()
        {
            this.deviceHandler.SetHandler(this);
        }
	}
}
