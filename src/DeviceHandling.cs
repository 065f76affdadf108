/*
 * Keeps a shared list of ConnectedDevice entries in step with the connect strings a transport
 * reports. The constructor starts a background thread. That thread drains a ConnectActionQueue
 * and, for each queued action, calls the subclass's UpdateConnectedDevices or
 * UpdateDisconnectedDevices. It raises SerialUpdateFinished when the queue is empty after an
 * action. The protected helpers ConnectNewDevices and DisconnectRemovedDevices compare the
 * transport's strings against known ones, start asynchronous connect or disconnect calls, and
 * block on a ManualResetEvent that the matching callback sets in its finally block.
 * ConnectedDevices is guarded by ConnectedDevicesLock, and readers copy it under the lock and then
 * work on the copy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using RALMEDEX.DASLib.Communication;
using RALMEDEX.DASLib.DASResource;
using RALMEDEX.DASLib.Service;
using RALMEDEX.Utilities.Logging;
using System.Globalization;

namespace RALMEDEX.DASLib.DASFactory 
{
    /// <summary>
    /// Base for transport-specific handlers. Subclasses supply UpdateConnectedDevices,
    /// UpdateDisconnectedDevices and UpdateDeviceSetups, and pass delegates that tell the helpers
    /// here how to list strings and build communication objects.
    /// </summary>
    public abstract class DeviceHandling
    {
        // Static lock for thread-safe device connection registration
        private static object ConnectingDevicesLock = null;
        /// <summary>
        /// Connects each string from getAllConnected that getAllActive doesn't return, one at a
        /// time. For example, connected {A,B,C} and active {B} tries A, then C. For each string it
        /// marks it, builds a fresh communication and device, calls Connect with a
        /// DeviceAndWaitExTuple as user state, and waits for NewDeviceConnectCallback to set the
        /// event. A failure on one string is logged and the loop moves on to the next.
        /// </summary>
        protected virtual void ConnectNewDevices(DeviceHandling.GetDeviceStrings getAllConnected,
                                     DeviceHandling.GetDeviceStrings getAllActive,
                                     DeviceHandling.GetICommunication getICommunication,
                                     DeviceHandling.GetIConnectedDevice getIConnectedDevice, 
                                     ConnectedDevice.DASType dasType, 
                                     IDeviceSetup devSetup,
                                     int callbackTimeout)
        {
            // Set only when a wait times out, and it makes the method pause 50 ms before
            // returning.
            bool skipSerialDfr = false;
            try
            {
                List<string> AllConnected = getAllConnected.Invoke();
                // Except returns distinct strings, so a string listed twice by the transport is
                // tried once per pass.
                string[] NewDevices = AllConnected.Except(getAllActive.Invoke()).ToArray();
                foreach (string StrDev in NewDevices)
                {
                    bool marked = false;
                    try
                    {
                        // The lock is static and shared by every DeviceHandling instance, while
                        // the _connectingDevices list it guards belongs to this instance.
                        if (DeviceHandling.ConnectingDevicesLock == null)
                            DeviceHandling.ConnectingDevicesLock = new object();
                        lock (DeviceHandling.ConnectingDevicesLock)
                        {
                            // if the device is in the process of connecting...
                            if (_connectingDevices.Contains(StrDev))
                            {
                                // An overlapping call is already connecting this string, so this
                                // pass leaves it alone rather than opening a second connection to
                                // it.
                                APILogger.Log("skipping, ", StrDev, _connectingDevices.Contains(StrDev), AllConnected.Contains(StrDev));
                                continue;
                            }
                            APILogger.Log("connecting, ", StrDev);
                            _connectingDevices.Add(StrDev);
                            // Records that this pass owns the entry, so only the owner removes it
                            // in the finally below.
                            marked = true;
                        }
                        // Each device gets its own new communication object, and the device is
                        // built around it before Connect is called.
                        ICommunication comm = getICommunication.Invoke();
                        IConnectedDevice dev = getIConnectedDevice.Invoke(comm);

                        ManualResetEvent mEvent = new ManualResetEvent(false);
                        // The tuple carries the device, the event to signal, the DAS type and the
                        // setup, so the callback can build and query the ConnectedDevice. The same
                        // callbackTimeout in milliseconds goes to Connect and to the wait below.
                        comm.Connect(StrDev, NewDeviceConnectCallback, new DeviceAndWaitExTuple(dev, mEvent, dasType, devSetup), callbackTimeout);
                        // If the callback hasn't set the event within callbackTimeout ms, the
                        // TimeoutException is caught just below and logged, and the loop
                        // continues. This method does not wait any longer for that callback.
                        if (!mEvent.WaitOne(callbackTimeout, false))
                        {
                            skipSerialDfr = true;
                            throw new TimeoutException("Failed to connect new device " + StrDev);
                        }
                        // Runs once the event was set, which the callback does whether the connect
                        // succeeded or failed. For an Ethernet handler this marks its command port
                        // as connected.
                        EthernetHandling ethHandling = this as EthernetHandling;
                        if (ethHandling != null)
                            ethHandling.CommandPortConnected = true;
                    }
                    catch (Exception ex)
                    {
                        APILogger.Log("Exception connecting device", ex);
                    }
                    finally
                    {
                        // This runs on every exit from the per-device try, so a failed or
                        // timed-out connect leaves no entry that would block later passes. A
                        // skipped string keeps the entry of the connect still in progress.
                        lock (DeviceHandling.ConnectingDevicesLock)
                        {
                            if (marked && _connectingDevices.Contains(StrDev))
                                _connectingDevices.Remove(StrDev);
                        }

                    }
                }
            }
            catch (Exception e)
            {
                // Errors from the list delegates or the set difference end the whole pass here and
                // are only logged.
                APILogger.LogException(e);
            }
            finally
            {
                // The 50 ms pause happens once per call, however many devices timed out.
                if (skipSerialDfr)
                    Thread.Sleep(50);
            }
        }
        
        /// <summary>
        /// Completion callback for Connect. It wraps the device from the user state in a
        /// ConnectedDevice. On DASIF_OK it asks the device setup to query it, and only if that
        /// query succeeds is the device added to ConnectedDevices and the factory told
        /// ReportArrived. Any other outcome disposes it and reports a failure. The finally sets the
        /// event ConnectNewDevices waits on, even after an exception. It returns false on every
        /// path.
        /// </summary>
        protected virtual bool NewDeviceConnectCallback(ICommunicationReport report)
        {
            DeviceAndWaitExTuple tuple = report.UserState as DeviceAndWaitExTuple;
            // Starts empty so the exception and exit logs still work if building the device
            // throws.
            string devInfo = "";
            try
            {
                ConnectedDevice con = ExtractConnectedDevice(report, tuple.dasType);
                devInfo = ConnectedDeviceID(con);
                RALMEDEX.Utilities.Logging.APILogger.LogString("NewDeviceConnectCallback: Enter " + devInfo);
                if (report.Result == CommunicationResult.DASIF_OK)
                {
                    bool Qresult = tuple.devSetup.QueryInformation(con);
                    // Computed again after the query so the log shows the serial number if the
                    // device now has one. ConnectedDeviceID prefers the serial number over the
                    // connect string.
                    devInfo = ConnectedDeviceID(con);
                    if (Qresult)
                    {
                        lock (ConnectedDevicesLock)
                        {
                            ConnectedDevices.Add(con);
                            // Sorting by ConnectedDevice's own ordering means every copy readers
                            // take comes out in that order.
                            ConnectedDevices.Sort();
                        }
                        // The factory is notified after the list lock has been released.
                        this.factory.ReportArrived();
                    }
                    else
                    {
                        con.Dispose();
                        this.factory.ReportFailed();
                    }
                }
                else
                {
                    con.Dispose();
                    this.factory.ReportFailed();
                }
            }
            catch (Exception ex)
            {
                RALMEDEX.Utilities.Logging.APILogger.LogString("NewDeviceConnectCallback: exception " + report.Result.ToString() + " " + devInfo);
                RALMEDEX.Utilities.Logging.APILogger.LogException(ex);
            }
            finally
            {
                RALMEDEX.Utilities.Logging.APILogger.LogString("NewDeviceConnectCallback: Exit " + devInfo);
                tuple.CompletedEvent.Set();
            }
            return false;
        }

        /// <summary>
        /// Finds known devices accepted by IsCorrectType whose connect string the transport no
        /// longer lists. It disconnects each one through the communication object the delegate
        /// picks and waits for DisconnectDeviceCallback. ReportRemoved is called once if any device
        /// matched, even if its disconnect threw. Exceptions are discarded.
        /// </summary>
        protected virtual void DisconnectRemovedDevices(DeviceHandling.GetDeviceStrings getAllConnected, DeviceHandling.DASTypeFilter IsCorrectType, DeviceHandling.ConnectedDevice2Communication getCommunication, ConnectedDevice.DASType dasType, int callbackTimeout)
        {
            try
            {
                List<string> AllConnected = getAllConnected.Invoke();
                ConnectedDevice[] DisconnectedDevices;
                lock (ConnectedDevicesLock)
                {
                    // The loop works on a copy, so the callback can remove entries from
                    // ConnectedDevices during the loop without the lock being held across the
                    // wait.
                    DisconnectedDevices = ConnectedDevices.ToArray();
                }
                bool bDisconnected = false;
                foreach (ConnectedDevice disconDev in DisconnectedDevices)
                {
                    if (IsCorrectType(disconDev) && !AllConnected.Contains(disconDev.dev.ConnectString))
                    {
                        bDisconnected = true;
                        try
                        {
                            ManualResetEvent mEvent = new ManualResetEvent(false);
                            // No device setup is passed, since the disconnect callback doesn't use
                            // one.
                            getCommunication(disconDev).Disconnect(false, DisconnectDeviceCallback, new DeviceAndWaitExTuple(disconDev, mEvent, dasType, null), callbackTimeout);
                            // This wait has no timeout. callbackTimeout goes only to Disconnect,
                            // and the thread blocks until the callback sets the event.
                            mEvent.WaitOne();
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
                if (bDisconnected)
                {
                    this.factory.ReportRemoved();
                }
                
            }
            catch (Exception)
            {
            }
        }
        
        /// <summary>
        /// Completion callback for Disconnect. The user state holds the ConnectedDevice itself, so
        /// the same reference is disposed and removed from ConnectedDevices whatever report.Result
        /// says; the result is only logged. The finally sets the event DisconnectRemovedDevices
        /// waits on.
        /// </summary>
        private bool DisconnectDeviceCallback(ICommunicationReport report)
        {
            DeviceAndWaitExTuple tuple = report.UserState as DeviceAndWaitExTuple;
            string devInfo = "";
            try
            {
                ConnectedDevice con = ExtractConnectedDevice(report, tuple.dasType);
                devInfo = ConnectedDeviceID(con);
                RALMEDEX.Utilities.Logging.APILogger.LogString("DisconnectDeviceCallback: Enter " + devInfo);
                con.Dispose();
                lock (ConnectedDevicesLock)
                {
                    ConnectedDevices.Remove(con);
                }
                RALMEDEX.Utilities.Logging.APILogger.LogString("DisconnectDeviceCallback: " + report.Result.ToString() + " " + devInfo);
            }
            catch (Exception ex)
            {
                RALMEDEX.Utilities.Logging.APILogger.LogString("DisconnectDeviceCallback: exception " + report.Result.ToString() + " " + devInfo);
                RALMEDEX.Utilities.Logging.APILogger.LogException(ex);
            }
            finally
            {
                RALMEDEX.Utilities.Logging.APILogger.LogString("DisconnectDeviceCallback: Exit " + devInfo);
                tuple.CompletedEvent.Set();
            }
            return false;
        }

        /// <summary>
        /// Returns a list that can be used by AoStream
        /// Contains all connected IDAS devices
        /// </summary>
        /// <returns></returns>
        public List<RALMEDEX.DASLib.Service.IDASCommunication> GetDASList()
        {
            // Only the copy is taken under the lock; filtering runs without holding it.
            List<ConnectedDevice> cdList;
            lock (ConnectedDevicesLock)
            {
                cdList = new List<ConnectedDevice>(ConnectedDevices);
            }

            List<RALMEDEX.DASLib.Service.IDASCommunication> res = new List<IDASCommunication>();

            try
            {
                if (cdList != null)
                {
                    foreach (ConnectedDevice con in cdList)
                    {
                        if (con.dev != null && con.dev is IConnectedDAS)
                        {
                            var das = con.dev as IConnectedDAS;
                            // Only DAS devices whose dasComm is also an ICommunication reporting
                            // Connected are returned; other entries are skipped.
                            if (das.dasComm != null && das.dasComm is RALMEDEX.DASLib.Communication.ICommunication && (das.dasComm as RALMEDEX.DASLib.Communication.ICommunication).Connected)
                            {
                                res.Add(das.dasComm);
                            }
                        }
                    }
                }
            }
            catch
            {
                // Any exception during the scan returns an empty list rather than a partial one.
                res.Clear();
            }

            return res;
        }

        /// <summary>
        /// Same copy-and-filter pattern as GetDASList, but it returns the Comm of every device
        /// whose Comm reports Connected, DAS or not.
        /// </summary>
        public List<RALMEDEX.DASLib.Communication.ICommunication> GetDevList()
        {
            List<ConnectedDevice> cdList;
            lock (ConnectedDevicesLock)
            {
                cdList = new List<ConnectedDevice>(ConnectedDevices);
            }

            List<RALMEDEX.DASLib.Communication.ICommunication> res = new List<RALMEDEX.DASLib.Communication.ICommunication>();

            try
            {
                if (cdList != null)
                {
                    foreach (ConnectedDevice con in cdList)
                    {
                        // An entry whose dev is null throws here, and the catch below then empties
                        // the whole result.
                        if (con != null && con.dev.Comm != null && con.dev.Comm.Connected)
                        {
                            res.Add(con.dev.Comm);
                        }
                    }
                }
            }
            catch
            {
                res.Clear();
            }
            return res;
        }

        /// <summary>
        /// Returns the connect string of each known device, in list order, built from a copy taken
        /// under the lock.
        /// </summary>
        protected List<string> GetConnectedStrings()
        {
            List<ConnectedDevice> ConDev = null;

            lock (ConnectedDevicesLock)
            {
                ConDev = new List<ConnectedDevice>(ConnectedDevices);
            }

            for (int i = 0; i < 10; i++) // Try 10 times (See DE18878)
            {
                try
                {
                    List<string> res = new List<string>();
                    foreach (var item in ConDev)
                        res.Add(item.dev.ConnectString);
                    return res;
                }
                catch (NullReferenceException)
                {
                    // Happens due to device connected when iterating, try again. (See WI55525)
                }
                catch (InvalidOperationException)
                {
                    // Happens due to device connected when iterating, try again. (See WI55525)
                }
            }

            // Reached only after all ten attempts threw one of the two caught exceptions; other
            // exception types leave at once.
            throw new Exception("DASFactory.GetConnectedStrings: tried 10 times to get strings!!!");
        }

        /// <summary>
        /// Disposes each known device outside the lock, then empties the list. Returns true if at
        /// least one device was there.
        /// </summary>
        internal virtual bool DetachAllDevices()
        {            
            bool found = false;
            List<ConnectedDevice> devs;
            lock (ConnectedDevicesLock)
            {
                devs = new List<ConnectedDevice>(ConnectedDevices);
            }

            foreach (ConnectedDevice dev in devs)
            {
                dev.Dispose();
                found = true;
            }

            lock (ConnectedDevicesLock)
            {
                ConnectedDevices.Clear();
            }
            
            return found;
        }
 
        /// <summary>
        /// Implemented by each subclass; nothing in this class calls it.
        /// </summary>
        public abstract void UpdateDeviceSetups();

        /// <summary>
        /// A copy of ConnectedDevices taken under ConnectedDevicesLock.
        /// </summary>
        protected ConnectedDevice[] ConnectedDevicesSnapshot()
        {
            lock (ConnectedDevicesLock)
            {
                return ConnectedDevices.ToArray();
            }
        }
        /// <summary>
        /// Devices that connected and passed the setup query. Every access in this class goes
        /// through ConnectedDevicesLock.
        /// </summary>
        protected List<ConnectedDevice> ConnectedDevices = new List<ConnectedDevice>();
        protected object ConnectedDevicesLock = new object();
        /// <summary>
        /// Connect strings with a connect currently in progress in ConnectNewDevices, guarded by
        /// the static ConnectingDevicesLock.
        /// </summary>
        private readonly List<string> _connectingDevices = new List<string>();
        private readonly Mutex _ConnectNewDevicesLock = new Mutex(false, "DASFactoryConnectNewDevices");

        /// <summary>
        /// Starts the worker thread at once. The queue already exists because field initializers
        /// run before this body. As a background thread, it does not keep the process alive.
        /// </summary>
        public DeviceHandling(DASFactory _factory, UpdateFinishedEventHandler _SerialUpdateFinished)
        {
            factory = _factory;
            SerialUpdateFinished += _SerialUpdateFinished;
            SerialUpdateThread = new Thread(SerializeUpdate);
            // Copies the creating thread's UI culture so localized Strings shown from the worker
            // match it.
            SerialUpdateThread.CurrentUICulture = Thread.CurrentThread.CurrentUICulture;
            SerialUpdateThread.IsBackground = true;
            SerialUpdateThread.Start();
        }

        /// <summary>
        /// Queuing Exit lets the worker finish any actions queued before it and then return.
        /// Devices are detached right away without waiting for the worker.
        /// </summary>
        public virtual void Dispose()
        {
            SerialUpdateActionQueue.EnqueueExit();
            DetachAllDevices();
        }

        protected event UpdateFinishedEventHandler SerialUpdateFinished;
        public delegate void UpdateFinishedEventHandler(DeviceHandling dev);

        // Abstract Functions and thier delegates
        protected abstract void UpdateDisconnectedDevices();     // Update the current device setup to detect when any are disconnected (if applicable)
        protected abstract void UpdateConnectedDevices();        // Update the current device setup to detect any new connections
        /// <summary>
        /// Runs only on SerialUpdateThread and handles one action per iteration, so connect and
        /// disconnect updates never overlap each other.
        /// </summary>
        protected virtual void SerializeUpdate() { 
            while(true) { // Run forever if needed
                // Wait for something to do
                ConnectActionQueue.QueueActions actions;
                SerialUpdateActionQueue.WaitForAction();
                // Check for an action to do
                actions = SerialUpdateActionQueue.GetAction();
                // Did we get an action?
                switch(actions)
                {
                    case ConnectActionQueue.QueueActions.Connect:
                        UpdateConnectedDevices();
                        break;

                    case ConnectActionQueue.QueueActions.Disconnect:
                        UpdateDisconnectedDevices();
                        break;

                    case ConnectActionQueue.QueueActions.Exit:
                        return;

                    default:
                        break;
                }

                // Retrieve next action (if any), if none perform a callback to let us know that
                // the caller can prepare to exit
                if(SerialUpdateActionQueue.PeekAction() == ConnectActionQueue.QueueActions.None)
                {
                    if(SerialUpdateFinished != null)
                        SerialUpdateFinished(this);
                }
            }
        }
        /// <summary>
        /// A FIFO of actions shared by producers and one consumer. Enqueue methods add under
        /// QueueLock and then set the event if the consumer is blocked, and WaitForAction blocks
        /// until the queue is non-empty.
        /// </summary>
        public class ConnectActionQueue
        {
            public enum QueueActions {
                None,
                Connect,
                Disconnect,
                Exit
            };

            private readonly Queue<QueueActions> ActionQueue;
            private readonly object QueueLock;
            private readonly ManualResetEvent QueueEvent;
            /// <summary>
            /// True from the moment WaitForAction finds the queue empty until it wakes up.
            /// TriggerEvent only sets the event while this is true.
            /// </summary>
            private bool WaitingForEvent;
            
            private void TriggerEvent()
            {
                // See if we are ready for an event
                if(WaitingForEvent)
                {
                    try
                    {
                        QueueEvent.Set();
                    }
                    catch(Exception e)
                    {
                        // A failed Set is shown to the user in a message box, and the box's result
                        // is logged.
                        DialogResult result = MessageBox.Show(Strings.DASFactory_ConnectActionQueue_TriggerSetFailed + e.Message);
                        RALMEDEX.Utilities.Logging.APILogger.Log("MessageBox: ", Strings.DASFactory_ConnectActionQueue_TriggerSetFailed, e, result);
                    }
                }
            }

            public ConnectActionQueue()
            {
                // Initialize Members
                ActionQueue = new Queue<QueueActions>();
                QueueLock = new object();
                // Starts unsignaled, and WaitForAction resets it again before each wait.
                QueueEvent = new ManualResetEvent(false); // Initialize uncontrolled 
                WaitingForEvent = false;
            }
            public void EnqueueConnect()
            {
                lock(QueueLock) {
                    ActionQueue.Enqueue(QueueActions.Connect);
                }
                TriggerEvent();
            }
            public void EnqueueDisconnect()
            {
                lock(QueueLock) {
                    ActionQueue.Enqueue(QueueActions.Disconnect);
                }
                TriggerEvent();
            }
            public void EnqueueExit()
            {
                lock(QueueLock) {
                    ActionQueue.Enqueue(QueueActions.Exit);
                }
                TriggerEvent();
            }
            public void WaitForAction()
            {
                lock(QueueLock) {
                    if(ActionQueue.Any()) {// Check for actions in the queue
                        return;
                    }
                    else {
                        WaitingForEvent = true;
                        // The flag and the Reset happen under the same lock as the emptiness
                        // check. Any action queued after the check finds WaitingForEvent true, and
                        // its Set comes after this Reset, so no wake-up is lost.
                        QueueEvent.Reset();
                    }
                }
                // If there was no pending actions, wait for one 
                // Note: Using the ManualResetEvent.WaitOne. will release the qulock (thread-safe) and
                // will wait for the event to be set

                try
                {
                    QueueEvent.WaitOne();
                }
                catch(Exception e)
                {
                    // A failed wait is shown to the user, and the method returns as if an action
                    // had arrived.
                    DialogResult result = MessageBox.Show(Strings.DASFactory_ConnectActionQueue_WaitOneFailed + e.Message);
                    RALMEDEX.Utilities.Logging.APILogger.Log("MessageBox", Strings.DASFactory_ConnectActionQueue_WaitOneFailed, e, result);
                }
                // Note, when we get here, the controll has alread been released.

                // There was something we should check, so reset our waiting status
                lock(QueueLock) {
                    WaitingForEvent = false;
                }

            }
            /// <summary>
            /// Returns None instead of throwing when the queue is empty.
            /// </summary>
            public QueueActions GetAction() {
                lock(QueueLock) {
                    return (ActionQueue.Any() ? ActionQueue.Dequeue() : QueueActions.None);
                }
            }
            /// <summary>
            /// Same as GetAction but leaves the action in the queue.
            /// </summary>
            public QueueActions PeekAction() {
                lock(QueueLock) {
                    return (ActionQueue.Any() ? ActionQueue.Peek() : QueueActions.None);
                }
            }

        }
        protected Thread SerialUpdateThread;
        protected ConnectActionQueue SerialUpdateActionQueue = new ConnectActionQueue();

        protected DASFactory factory { get; set;}

        /// <summary>
        /// User state carried through Connect or Disconnect to the callback. It holds the device
        /// object and the event the calling thread waits on.
        /// </summary>
        internal class DeviceAndWaitTuple
        {
            public object Device { get; set; }
            public ManualResetEvent CompletedEvent { get; set; }

            public DeviceAndWaitTuple(object dev, ManualResetEvent completed)
            {
                Device = dev;
                CompletedEvent = completed;
            }
        }

        /// <summary>
        /// Adds the DAS type and device setup that NewDeviceConnectCallback needs to build and
        /// query the device.
        /// </summary>
        internal class DeviceAndWaitExTuple : DeviceAndWaitTuple
        {
            public ConnectedDevice.DASType dasType { get; set; }
            public IDeviceSetup devSetup { get; set; }
            public DeviceAndWaitExTuple(object dev, ManualResetEvent completed, ConnectedDevice.DASType _dasType, IDeviceSetup _devSetup) : 
                base(dev, completed)
            {
                dasType = _dasType;
                devSetup = _devSetup;
            }
        }

        /// <summary>
        /// On the disconnect path the state already holds a ConnectedDevice, which is returned as
        /// is. On the connect path the IConnectedDevice is wrapped in a new ConnectedDevice of the
        /// given type, not in update mode. The dastype argument is used only in that second case.
        /// </summary>
        protected ConnectedDevice ExtractConnectedDevice(ICommunicationReport report, ConnectedDevice.DASType dastype)
        {
            object device = (report.UserState as DeviceAndWaitTuple).Device;
            ConnectedDevice con;

            if (device is ConnectedDevice)
            {
                con = device as ConnectedDevice;
            }
            else
            {
                con = new ConnectedDevice();                
                con.dev = device as IConnectedDevice;
                con.dastype = dastype;
                con.InUpdateMode = false;
            }
            return con;
        }

        /// <summary>
        /// Builds a log label. It uses the DAS serial number when the device is an IConnectedDAS
        /// with a dasComm and a non-empty serial, otherwise the connect string. If a part is
        /// missing, it returns a fixed marker naming it. For example, a non-DAS device with connect
        /// string X gives X, and an empty connect string gives the ConnectString marker.
        /// </summary>
        internal string ConnectedDeviceID(ConnectedDevice dev)
        {
            if (dev == null)
                return "device==null";
            if (dev.dev == null)
                return "device.dev==null";

            if ((dev.dev as IConnectedDAS)?.dasComm == null)
            { 
                if (string.IsNullOrEmpty(dev.dev.ConnectString))
                    return "device.dev.ConnectString==null";
                return dev.dev.ConnectString;
            }

            if (string.IsNullOrEmpty((dev.dev as IConnectedDAS).dasComm.SerialNumber))
            { 
                if (string.IsNullOrEmpty(dev.dev.ConnectString))
                    return "device.dev.ConnectString==null";
                return dev.dev.ConnectString;
            }
            return (dev.dev as IConnectedDAS).dasComm.SerialNumber;
        }

        public virtual void ReportDisconnect(object obj)
        {
            // Do nothing, subclass that care will implement this
        }
        /// <summary>
        ///   Add a devices to the SerialPortActionQueue so that it is actioned appropriately
        /// </summary>
        public void EnqueueConnect()
        {
            SerialUpdateActionQueue.EnqueueConnect();
        }


        /// <summary>
        /// Only queues the action; the worker thread runs UpdateDisconnectedDevices later, and this
        /// returns immediately.
        /// </summary>
        public void EnqueueDisconnect()
        {
            SerialUpdateActionQueue.EnqueueDisconnect();
        }

        /// <summary>
        /// Returns connect strings. ConnectNewDevices takes one for the transport's current list
        /// and one for the active list, and subtracts the second from the first.
        /// </summary>
        protected delegate List<string> GetDeviceStrings();
        protected delegate ICommunication GetICommunication();
        protected delegate IConnectedDevice GetIConnectedDevice(ICommunication comm);
        /// <summary>
        /// Decides which known devices DisconnectRemovedDevices may disconnect.
        /// </summary>
        protected delegate bool DASTypeFilter(ConnectedDevice dev);
        protected delegate ICommunication ConnectedDevice2Communication(ConnectedDevice dev);

    }
    public partial class DASFactoryEventArgs : EventArgs
    {
        /// <summary>
        /// The communication outcome carried by these event arguments.
        /// </summary>
        public CommunicationResult Result { get; set; }

        public DASFactoryEventArgs(CommunicationResult _Result)
        {
            this.Result = _Result;
        }
    }
    
    /// <summary>
    /// An ApplicationException taking a message and an optional inner exception; it is not thrown
    /// anywhere in this file.
    /// </summary>
    public class SingletonFaultException : ApplicationException
    {

        public SingletonFaultException(string msg)
            : base(msg)
        {
        }

        public SingletonFaultException(string msg, Exception inner)
            : base(msg,inner)
        {
        }
    }
}
