/*
 * Watches Windows device-arrival and device-removal notifications for CDC USB devices matched by
 * the device handler's GUID, and turns them into connect and disconnect requests on
 * SerialUpdateActionQueue. UpdateConnectedDevices and UpdateDisconnectedDevices pass the
 * base-class helpers three things: a device-path enumerator, the handler's factory callbacks and
 * the shared timeout. Paths come from GetListOfConnectedDevices. It keeps only paths that contain
 * one of the CDCUSBConnection registry keys and drops repeats that differ only in case. The
 * connect path runs a duplicate check that can throw before it enumerates, while the disconnect
 * path enumerates without that check.
 */
using RALMEDEX.DASLib.Service;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using RALMEDEX.Utilities.Logging;
using RALMEDEX.DASLib.DASResource;

namespace RALMEDEX.DASLib.DASFactory
{
    internal class CDCUSBHandling : WindowsNotification
    {
        /// <summary>
        /// Timeout in milliseconds passed to both the connect and disconnect helpers; it is public,
        /// so callers can change it after construction.
        /// </summary>
        public int ConnectCDCUSBTimeout { get; set; }
        /// <summary>
        /// Supplies the GUID, the DAS type, IsCorrectType and the factories that build
        /// communication and connected-device objects for this handler.
        /// </summary>
        private IDeviceSetup deviceHandler { get; set; }

        /// <summary>
        /// The handler's GUID is read in the base-constructor call, so a null _deviceHandler throws
        /// NullReferenceException before any field is set.
        /// </summary>
        public CDCUSBHandling(
            DASFactory _factory,
            DeviceHandling.UpdateFinishedEventHandler _SerialUpdateFinished,
            IDeviceSetup _deviceHandler) :
            base(
                _factory,
                _SerialUpdateFinished,
                _deviceHandler.GetGuid())
        {
            this.deviceHandler = _deviceHandler;

            // default the ConnectCDCUSBTimeout to 60 sec
            ConnectCDCUSBTimeout = 60 * 1000;
        } // end of constructor

        /// <summary>
        /// Only queues a connect request and never inspects m; any exception from queuing is shown
        /// in a modal message box and logged with the user's response instead of propagating.
        /// </summary>
        protected override void NotificationDeviceArrived(ref Message m)
        {
            try
            {
                APILogger.LogString("CDCUSBArrived: A device has been connected");
                SerialUpdateActionQueue.EnqueueConnect();
            }
            catch (System.Exception ex)
            {
                DialogResult result = MessageBox.Show(Strings.DASFactory_CDCUSBArrivedFailed + ex.Message, "Error");
                APILogger.Log("MessageBox", Strings.DASFactory_CDCUSBArrivedFailed, ex, result);
            }
            finally
            {
                APILogger.LogString("CDCUSBArrived: Exit");
            }
        }


        /// <summary>
        /// Mirrors the arrival handler but queues a disconnect request; failures are reported the
        /// same way.
        /// </summary>
        protected override void NotificationDeviceRemoved(ref Message m)
        {
            try
            {
                APILogger.LogString("CDCUSBRemoved: A device has been disconnected");
                // When a device goes away we want to disconnect from the communication layer
                SerialUpdateActionQueue.EnqueueDisconnect();
            }
            catch (System.Exception ex)
            {
                DialogResult result = MessageBox.Show(Strings.DASFactory_CDCUSBRemovedFailed + ex.Message, "Error");
                APILogger.Log("MessageBox", Strings.DASFactory_CDCUSBRemovedFailed, ex, result);
            }
            finally
            {
                APILogger.LogString("CDCUSBRemoved: Exit");
            }
        }

        /// <summary>
        /// Throws when any path occurs more than once under default, case-sensitive string
        /// equality, e.g. three paths with two identical give 3 versus 2; all paths are logged
        /// first. Only the connect path calls this, and there the exception leaves the enumeration
        /// lambda.
        /// </summary>
        private void CheckForConnectedCDCUSBDups()
        {
            List<string> devicePaths = GetListOfConnectedDevices();

            if (devicePaths.Count != devicePaths.Distinct().Count())
            {
                StringBuilder devs = new StringBuilder();

                foreach (string s in devicePaths)
                {
                    devs.AppendLine(s);
                }

                APILogger.LogString("CheckForConnectedCDCUSBDups: Connected CDCUSB contain duplicates" + Environment.NewLine + devs.ToString());
                throw new System.Exception("CheckForConnectedCDCUSBDups: Connected CDCUSB contain duplicates");
            }
        }

        private List<string> GetListOfConnectedDevices()
        {
            List<string> retList = new List<string>();
            // Fixed 128-slot buffer passed by ref for FindDeviceFromGuid to fill; slots that
            // remain null or empty are skipped below.
            string[] devicePaths = new string[128];

            try
            {
                // A false result or any exception yields an empty list, so callers see no devices
                // rather than an error.
                if (!MyDeviceManagement.FindDeviceFromGuid(deviceHandler.GetGuid(), ref devicePaths))
                {
                    return retList;
                }
            }
            catch (Exception)
            {
                return retList;
            }

            // verify the found device matches the key from registry
            for (int index = 0; index < devicePaths.Length; index++)
            {
                // skip empty device paths
                string devPath = devicePaths[index];
                if (string.IsNullOrEmpty(devicePaths[index]))
                {
                    continue;
                }

                // Check to see if the device path is
                // for this device by comparing the registry 
                // key with the deviceKey
                bool isDevice = false;
                // Stops at the first registry key found in the path. Contains is ordinal and
                // case-sensitive, and only the key is lowercased, so a path matches only where it
                // holds the key in lower case.
                for (int regKeyIndex = 0;
                    (regKeyIndex < RALMEDEX.DASLib.Connection.CDCUSBConnection.RegKeys.Count &&
                    !isDevice);
                    ++regKeyIndex)
                {
                    string regKey = RALMEDEX.DASLib.Connection.CDCUSBConnection.RegKeys[regKeyIndex];
                    if (devPath.Contains(regKey.ToLower()))
                    {
                        isDevice = true;
                    }

                }

                if (isDevice)
                {
                    // Check to see if the device path is valid and not already in the output list.
                    if (!string.IsNullOrEmpty(devPath) &&
                        retList.Find(str => str.Equals(devPath, StringComparison.OrdinalIgnoreCase)) == null)
                    {
                        retList.Add(devPath);
                    }
                }
            }
            return retList;
        }

        protected override void UpdateConnectedDevices()
        {
            // The enumeration lambda runs the duplicate check before returning paths, so
            // duplicates surface as an exception inside ConnectNewDevices; the handler callbacks,
            // DAS type and timeout are passed through unchanged.
            this.ConnectNewDevices(
                        // get path strings to all devices attached
                        () =>
                        {
                            this.CheckForConnectedCDCUSBDups();
                            return this.GetListOfConnectedDevices();
                        },
                        this.GetConnectedStrings,
                        this.deviceHandler.GetICommunication,
                        this.deviceHandler.GetIConnectedDevice,
                        this.deviceHandler.GetDASType(),
                        this.deviceHandler,
                        this.ConnectCDCUSBTimeout);
        }

        /// <summary>
        /// Passes the plain enumerator without the duplicate check, and IsCorrectType in place of
        /// the connect-string and connected-device factories.
        /// </summary>
        protected override void UpdateDisconnectedDevices()
        {
            // Disconnect all devices that have ben removed.
            this.DisconnectRemovedDevices(
                // get path strings to all devices attached
                this.GetListOfConnectedDevices,
                this.deviceHandler.IsCorrectType,
                this.deviceHandler.GetICommunication,
                this.deviceHandler.GetDASType(),
                this.ConnectCDCUSBTimeout);
        }

        /// <summary>
        /// Registers this handler with the device setup object through SetHandler.
        /// </summary>
        public override void UpdateDeviceSetups()
        {
            deviceHandler.SetHandler(this);
        }
    } // end of class
} // end of namespace
