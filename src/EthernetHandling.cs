/*
 * Tracks the devices an Ethernet distributor announces and turns those announcements into connect
 * and disconnect passes for thirteen device setups plus an SDB command-port pass. Setting
 * SliceDBHostName starts a foreground listener thread that reads lines from a DistributorSocket,
 * acks or naks each one, and records valid hello and goodbye lines per host in a map guarded by
 * its own lock. Each change to that map queues work on SerialUpdateActionQueue. The
 * UpdateConnectedDevices and UpdateDisconnectedDevices overrides pass ConnectNewDevices and
 * DisconnectRemovedDevices per-model delegates that read the map and the base class's device list.
 * The setter and the listener share a run flag, a kill event and a signal event, so a new listener
 * is started only after the old one has signalled the end of its loop.
 */
using RALMEDEX.DASLib.Communication;
using RALMEDEX.DASLib.Connection;
using RALMEDEX.DASLib.Service;
using RALMEDEX.Utilities.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;

namespace RALMEDEX.DASLib.DASFactory
{
    /// <summary>
    /// This class handle all of the Ethernet DAS devices. Including detching/connecting
    /// to new ones
    /// </summary>
    internal class EthernetHandling : DeviceHandling
    {
        #region Member Variables
        /// <summary>
        /// Used to stagger the start of the listener threads
        /// </summary>
        private readonly static Random _random = new Random(DateTime.Now.Millisecond);
        /// <summary>
        /// Holds the thread handle for communicating with the SLICE ethernet distributor
        /// </summary>
        private Thread _slicedbListenerThread;
        /// <summary>
        /// Used to let the listener know that it should kill itself.
        /// </summary>
        private volatile bool _slicedbShouldDisconnect;

        /// <summary>
        /// This event let's the outside world know when it is safe to connect to the
        /// SLICEDB again.
        /// </summary>
        private ManualResetEvent _slicedbCanConnectEvent = new ManualResetEvent(false);

        /// <summary>
        /// The underlying data member for the SlicePlusDBHostName property
        /// </summary>
        private string _sliceDBHostName;

        /// <summary>
        /// This field is used to keep track of the status of SlicePlusDBHostName 
        /// threads
        /// </summary>
        private bool _slicedbCanConnect = true;

        /// <summary>
        /// This event is used to help signal the SlicePlusDBHostName property to wait until
        /// the device actually has connected before it returns.
        /// </summary>
        private readonly ManualResetEvent _slicedbSignalEvent = new ManualResetEvent(false);

        /// <summary>
        /// Holds a dictionary of devices that are currently connected to the network
        /// </summary>
        private Dictionary<string, List<DistributorMsg>> _connectedDBDevices
            = new Dictionary<string, List<DistributorMsg>>();

        /// <summary>
        /// The listener thread changes the map while the update passes read it; both hold this lock.
        /// </summary>
        private readonly object _connectedDBDevicesLock = new object();

        /// <summary>
        /// After cleaning up the current thread (SlicePlusDBHostName), this determins if the
        /// program should try to start a new SlicePlusDBHostName thread
        /// </summary>
        private volatile bool _bRunSliceDBThread = true;

        /// <summary>
        /// The current thread (SlicePlusDBHostName) should kill itself.
        /// </summary>
        private readonly ManualResetEvent _bKillSliceDBThread = new ManualResetEvent(false);
        
        /// <summary>
        /// The socket the listener is using, held in a field as well as in its using variable so
        /// DetachAllDevices can close it from another thread. It is replaced each time the listener
        /// opens a new connection.
        /// </summary>
        private DistributorSocket _sock;

        /// <summary>
        /// Public and volatile because it is read on the listener thread. The listener sets it to
        /// false for every new socket. A goodbye that arrives while it and KeepAliveEnabled are
        /// both true makes the listener close the socket.
        /// </summary>
        public volatile bool CommandPortConnected;

        /// <summary>
        /// Wireless services must connect the command port with messages overriding normal logic.
        /// </summary>
        private const string COMMAND_PORT_CONNECT_OVERRIDE_MESSAGE = "commandPort";

        /// <summary>
        /// Per-model timeouts passed to ConnectNewDevices and DisconnectRemovedDevices. The
        /// constructor gives all thirteen the same 60000, and each can be changed through its
        /// setter before the next update pass.
        /// </summary>
        public int ConnectEthernetSliceTimeout { get; set; }
        public int ConnectEthernetRibeyeTimeout { get; set; }
        public int ConnectEthernetSlice2Timeout { get; set; }
        public int ConnectEthernetSlice1_5Timeout { get; set; }
        public int ConnectEthernetSlice6Timeout { get; set; }
        public int ConnectEthernetSlice6DBTimeout { get; set; }
        public int ConnectEthernetSlice6DB3Timeout { get; set; }
        public int ConnectEthernetSliceProDBTimeout { get; set; }
        public int ConnectEthernetSlice6AirTimeout { get; set; }
        public int ConnectEthernetSlice6ABRTimeout { get; set; }
        public int ConnectEthernetPProTimeout { get; set; }
        public int ConnectEthernetSliceTCTimeout { get; set; }
        public int ConnectEthernetTsrAirTimeout { get; set; }

        /// <summary>
        /// Supplies the host address for each socket, the keep-alive and SDB command-port switches,
        /// and ReportRemoved when devices are lost.
        /// </summary>
        private DASFactory factory { get; set; }

        /// <summary>
        /// One setup object per model. Each supplies its model's DAS type, new communication
        /// objects, device wrappers and the type test used when pruning. UpdateDeviceSetups points
        /// each one back at this handler.
        /// </summary>
        private IDeviceSetup sliceHandler { get; set; }
        private IDeviceSetup ribeyeHandler { get; set; }
        private IDeviceSetup slice2Handler { get; set; }
        private IDeviceSetup slice1_5Handler { get; set; }
        private IDeviceSetup slice6Handler { get; set; }
        private IDeviceSetup slice6airHandler { get; set; }
        private IDeviceSetup slice6dbHandler { get; set; }
        private IDeviceSetup powerproHandler { get; set; }
        private IDeviceSetup tsrairHandler { get; set; }
        private IDeviceSetup slice6db3Handler { get; set; }
        private IDeviceSetup sliceprodbHandler { get; set; }
        private IDeviceSetup slice6abrHandler { get; set; }
        private IDeviceSetup SliceTCHandler { get; set; }

        #endregion Member Variables

        #region Properties

        /// <summary>
        /// Gets or sets the name of the host for the SLICEDB Event Stream 
        /// </summary>
        public string SliceDBHostName
        {
            get { return _sliceDBHostName; }
            // The setter is a handshake with SliceDBEventListenerTask: stop any running listener,
            // wait for its signal, then start a new one for a non-empty host and wait again.
            // Example: an empty host while nothing runs returns at once. A new host while a
            // listener runs stops the old listener, stores the host again and starts a fresh
            // listener. Both waits have no timeout.
            set
            {
                // The new host is stored before the old listener is stopped, and again once it has
                // stopped. A listener started below reads this field as soon as it runs.
                _sliceDBHostName = value;
                //Stop the thread if we started one
                if (_slicedbListenerThread == null)
                {
                    //If we weren't running and we still don't need to start, return
                    if (string.IsNullOrEmpty(value))
                        return;
                }
                else
                {
                    // The event is reset before the stop request, so the wait below sees only a
                    // signal raised after the listener reacts, not one left over from its start.
                    _slicedbSignalEvent.Reset();                    
                    // The kill event is also handed to each DistributorSocket the listener
                    // creates, and it ends the listener's one-second back-off after an error
                    // early.
                    _bKillSliceDBThread.Set();
                    // With the run flag cleared, the listener's outer loop ends after its current
                    // pass and its finally block clears the thread and host fields.
                    _bRunSliceDBThread = false;
                    // The listener's finally block sets _sliceDBHostName to null before this wait
                    // returns, so the new value is stored again for the listener started below.
                    _slicedbSignalEvent.WaitOne();
                    _sliceDBHostName = value;
                    
                    //If we stopped and no longer need to start, return
                    if (string.IsNullOrEmpty(value))
                        return;
                }

                //We need to start the thread
                _slicedbSignalEvent.Reset();
                // The run flag and kill event are restored before the thread starts, because the
                // new listener tests the run flag as soon as its start-up delay and signal are
                // done.
                _bRunSliceDBThread = true;
                _bKillSliceDBThread.Reset();

                //Get rid of any straggling threads
                if (_slicedbListenerThread != null)
                {
                    // A thread still alive at this point is aborted rather than joined, and any
                    // exception from Abort is ignored.
                    if (_slicedbListenerThread.IsAlive)
                    {
                        try { _slicedbListenerThread.Abort(); }
                        catch (Exception) { }
                    }
                }

                //Start the thread
                _slicedbListenerThread = new Thread(SliceDBEventListenerTask)
                {
                    IsBackground = false,
                    Priority = ThreadPriority.Normal
                };
                // IsBackground is false, so this thread keeps the process running while it loops.
                // Dispose is the shown way to stop it without the handshake.
                _slicedbListenerThread.Start();
                // Returns once the listener has copied the host and replaced the device map. That
                // happens after its random start-up delay and before any socket is opened.
                _slicedbSignalEvent.WaitOne();
            }
        }

        #endregion Properties

        #region Constructor

        /// <summary>
        /// Stores the thirteen setups in fixed slots in parameter order, so a caller must pass them
        /// in this order. The factory and the update callback also go to the base constructor.
        /// </summary>
        public EthernetHandling(DASFactory _factory, UpdateFinishedEventHandler _SerialUpdateFinished,
            IDeviceSetup _slice, IDeviceSetup _rib, IDeviceSetup _slice2, IDeviceSetup _slice1_5, IDeviceSetup _slice6, IDeviceSetup _slice6air, IDeviceSetup _slice6db, IDeviceSetup _powerpro, IDeviceSetup _tsrair, IDeviceSetup _slice6db3, IDeviceSetup _sliceprodb, IDeviceSetup _slice6abr, IDeviceSetup _SliceTC)
            : base(_factory, _SerialUpdateFinished)
        {
            sliceHandler = _slice;
            ribeyeHandler = _rib;
            slice2Handler = _slice2;
            slice1_5Handler = _slice1_5;
            slice6Handler = _slice6;
            slice6airHandler = _slice6air;
            slice6dbHandler = _slice6db;
            powerproHandler = _powerpro;
            tsrairHandler = _tsrair;
            slice6db3Handler = _slice6db3;
            sliceprodbHandler = _sliceprodb;
            slice6abrHandler = _slice6abr;
            SliceTCHandler = _SliceTC;
            // A chained assignment gives all thirteen timeouts the same starting value of 60000.
            ConnectEthernetSliceTimeout = ConnectEthernetRibeyeTimeout
                = ConnectEthernetSlice2Timeout = ConnectEthernetSlice1_5Timeout
                = ConnectEthernetSlice6Timeout = ConnectEthernetSlice6DBTimeout
                = ConnectEthernetSlice6DB3Timeout = ConnectEthernetSlice6AirTimeout
                = ConnectEthernetSlice6ABRTimeout
                = ConnectEthernetPProTimeout
                = ConnectEthernetTsrAirTimeout
                = ConnectEthernetSliceProDBTimeout
                = ConnectEthernetSliceTCTimeout
                = 60000;

            factory = _factory;
        }

        #endregion Constructor

        #region Disposal

        /// <summary>
        /// This is the same as DetachAllDevices except that we need to
        /// make sure to clean up any additional resources that we have
        /// running.
        /// </summary>
        public override void Dispose()
        {
            // Stops the listener without the setter's handshake. It raises the kill event, clears
            // the run flag and aborts the thread if it is still alive, and never waits for the
            // listener's finally block to signal.
            try
            {
                _bKillSliceDBThread.Set();
                _bRunSliceDBThread = false;
            }
            catch (Exception) { }

            // The listener's finally block may already have set this field to null, so it is
            // checked before IsAlive is read.
            if (_slicedbListenerThread != null && _slicedbListenerThread.IsAlive)
            {
                try { _slicedbListenerThread.Abort(); }
                catch (Exception) { }
            }

            // Base disposal runs last, after the listener has been told to stop.
            base.Dispose();
        }

        /// <summary>
        /// This function grabs all known DASs and calls the dispose method on them.
        /// </summary>
        /// <returns>True if any device was disposed</returns>
        internal override bool DetachAllDevices()
        {
            // The result is true when the snapshot held at least one device. The outcome of each
            // Dispose call is not checked.
            bool retval = false;
            // Both the can-connect flag and its event are passed by ref to each DistributorSocket.
            // Only UpdateConnectedDevices sets them again, on its next pass after this detach.
            _slicedbCanConnect = false;
            // Marks the distributor link as asked to close. The listener clears this flag whenever
            // it opens a new socket, and UpdateConnectedDevices clears it when it reopens.
            _slicedbShouldDisconnect = true;

            // Only a socket that reports itself connected is closed. A null field means no
            // listener has opened a socket yet.
            if (_sock != null && _sock.IsConnected())
                _sock.Disconnect();
            
            _slicedbCanConnectEvent.Reset();

            //Disconnect the devices but don't get rid of our
            //memory of their existence if the user still has the line plugged in
            //that's not the case for Ethernet parts. Everything gets removed.
            List<ConnectedDevice> clone;
            // The list is copied under the lock and each device is disposed after the lock is
            // released, so no device's Dispose runs while the lock is held.
            lock (ConnectedDevicesLock)
            {
                clone = new List<ConnectedDevice>(ConnectedDevices);
            }

            foreach (ConnectedDevice dev in clone)
            {
                // Each device in the copy is disposed once. Any device at all makes the result
                // true.
                dev.Dispose();
                retval = true;
            }

            lock (ConnectedDevicesLock)
            {
                ConnectedDevices.Clear();
            }

            return retval;
        }


        #endregion Disposal

        #region Ethernet Device Handling

        /// <summary>
        /// Update all of the currently known devices
        /// </summary>
        /// <param name="name">Scuffed up device name</param>
        /// <param name="msg">Current ethernet message for the device</param>
        /// <returns>Return true if we need to update our list of connected devices, otherwise return false</returns>
        private bool UpdateConnectedDBDevices(string name, DistributorMsg msg)
        {
            // Records one hello or goodbye for a host and reports whether the caller should queue
            // a pass. The key is the distributor host the listener passes in. The lock keeps
            // update passes from reading a list while it is being changed.
            lock (_connectedDBDevicesLock)
            {
                // The first message for a host seeds its list with a re-parsed copy whose
                // IsConnect is inverted. Example: a first 'hello ribeye unitA' seeds a
                // goodbye-flagged copy and then adds the hello, giving two entries with connect
                // string unitA. A first goodbye seeds a hello-flagged copy, which the removal
                // below deletes at once.
                if (!_connectedDBDevices.ContainsKey(name))
                {
                    DistributorMsg toAdd = new DistributorMsg(msg.Msg) { IsConnect = !msg.IsConnect };

                    List<DistributorMsg> l = new List<DistributorMsg> { toAdd };
                    _connectedDBDevices.Add(name, l);
                }

                if (msg.IsConnect)
                {
                    // Returning false on a connect already in the list stops a repeated hello from
                    // queueing another connect pass. Messages are compared by their text.
                    if (_connectedDBDevices[name].Exists(m => m.IsConnect && m.Msg == msg.Msg))
                        return false;
                    _connectedDBDevices[name].Add(msg);
                }
                else
                {
                    // A goodbye removes every entry whose connect string matches, whether hello or
                    // seed. The loop walks backwards so RemoveAt never shifts an item it has not
                    // yet visited. A goodbye for an unknown device removes nothing.
                    for (int i = _connectedDBDevices[name].Count - 1; i >= 0; i--)
                        if (_connectedDBDevices[name][i].ConnectString == msg.ConnectString)
                            _connectedDBDevices[name].RemoveAt(i);
                }

                // Reached by every goodbye and every new hello, so the listener queues a pass even
                // for a goodbye that matched nothing.
                return true;
            }
        }

        /// <summary>
        /// Set only from the socket's keep-alive answer in the listener. Once it is true, the
        /// listener returns on its next read turn and its finally block skips RemoveAll.
        /// </summary>
        public bool KeepAliveEnabled { get; private set; }

        /// <summary>
        /// Task that uses a socket to connect to the SLICEDB
        /// </summary>
        private void SliceDBEventListenerTask()
        {
            //Attempt not to connect to all of the factories at the same exact millisecond...
            Thread.Sleep(_random.Next(0, 4) * 500 + _random.Next(10, 300));

            // The delay just taken is 0 to 3 steps of 500 ms from Next(0, 4) plus 10 to 299 ms
            // from Next(10, 300), so 10 to 1799 ms in all. The host is then copied once, and this
            // listener uses that copy for its whole life even if the field changes.
            string slicedbHost = SliceDBHostName;
            // Each listener replaces the map with a fresh one, so entries from an earlier host do
            // not carry over. This assignment is made without the map's lock.
            _connectedDBDevices = new Dictionary<string, List<DistributorMsg>>();
            
            // The first half of the setter's handshake. It releases the setter, which is waiting
            // right after Start.
            this._slicedbSignalEvent.Set();
            DateTime lastUpdate = DateTime.Now;
            // Five seconds. The keep-alive query below runs only after this long without a new
            // hello since the socket opened.
            TimeSpan keepAliveTime = new TimeSpan(0, 0, 0, 5);
            // Each pass opens one socket and reads until it is no longer connected. The setter,
            // Dispose or a positive keep-alive answer clears the run flag.
            while (_bRunSliceDBThread)
            {
                try
                {
                    // With a null host no socket is opened, and the pass goes straight to the
                    // finally block. con and _sock name the same socket, which the using block
                    // disposes when the inner loop ends.
                    if (slicedbHost != null)
                        using (var con = _sock = new DistributorSocket(slicedbHost, factory.HostIpAddress, ref _slicedbCanConnect, ref _slicedbCanConnectEvent, "logs", _bKillSliceDBThread))
                        {
                            // The command-port state, the keep-alive idle time and the disconnect
                            // request start over with each socket, so each new socket injects the
                            // command-port message again, reads hello lines before any keep-alive
                            // request and is not dropped for a request made on an earlier socket.
                            CommandPortConnected = false;
                            bool commandPortCreated = false;
                            lastUpdate = DateTime.Now;
                            _slicedbShouldDisconnect = false;
                            while (_sock.IsConnected())
                            {
                                // data starts empty on each turn. should_disconnect is a snapshot
                                // of the shared flag, handed to ReadLine by ref.
                                String data = string.Empty;
                                bool should_disconnect = _slicedbShouldDisconnect;
                                // Leaving the method here still runs the outer finally block.
                                // Since the run flag was cleared along with this setting, that
                                // block skips RemoveAll, sets the thread and host fields to null
                                // and signals.
                                if (KeepAliveEnabled)
                                {
                                    return;
                                }

                                // data is still empty at this point, so the test depends on the
                                // factory's keep-alive switch and on more than five seconds
                                // passing since the socket opened or the last new hello. Example:
                                // a socket with no new hello for six seconds asks the socket for
                                // keep-alive on every read turn until it answers true.
                                if (!DistributorMsg.IsValidMsg(data) && factory.EnableSLICEKeepAlive && DateTime.Now > lastUpdate + keepAliveTime)
                                {
                                    KeepAliveEnabled = _sock.KeepAliveEnabled();
                                    if (KeepAliveEnabled)
                                    {
                                        // With the run flag cleared, no new socket is opened after
                                        // this one, and the next read turn returns from the
                                        // method.
                                        _bRunSliceDBThread = false;
                                    }
                                }

                                // A failed read is treated as losing the distributor. Every
                                // tracked device is dropped and disposed, and the factory is told
                                // something was removed.
                                if (!_sock.ReadLine(ref data, ref should_disconnect))
                                {
                                    APILogger.Log("failed to get a timely message from heartbeat port: ", slicedbHost);
                                    List<ConnectedDevice> lost;
                                    lock (ConnectedDevicesLock)
                                    {
                                        lost = new List<ConnectedDevice>(ConnectedDevices);
                                        ConnectedDevices.Clear();
                                    }
                                    // Their links are closed too, outside the lock as in
                                    // DetachAllDevices.
                                    lost.ForEach(dev => dev.Dispose());

                                    // The factory is told once per failed read, whether or not the
                                    // list held any device.
                                    factory.ReportRemoved();

                                    // Errors from Disconnect are ignored, so this clean-up step
                                    // never throws out of the read loop.
                                    if (_sock.IsConnected())
                                    {
                                        try
                                        {
                                            _sock.Disconnect();
                                        }
                                        catch (Exception) { }
                                    }

                                    // When a disconnect was requested, the socket is also disposed
                                    // here, before the using block disposes it again on exit.
                                    if (_slicedbShouldDisconnect)
                                    {
                                        try
                                        {
                                            if (_sock.IsConnected())
                                                _sock.Disconnect();
                                            _sock.Dispose();
                                        }
                                        catch (Exception) { }
                                    }
                                }
                                else
                                {
                                    // The first heartbeat on a socket is rewritten into a
                                    // command-port connect for this host. Example: host distA
                                    // gives 'commandPort distA:8201'. IsValidMsg accepts it, and
                                    // DistributorMsg parses it as a SLICE 1.5 hello with connect
                                    // string distA:8201.
                                    if (data == "heartbeat" && !commandPortCreated)
                                    {
                                        data = COMMAND_PORT_CONNECT_OVERRIDE_MESSAGE + " " + slicedbHost + ":8201";
                                        commandPortCreated = true;
                                    }

                                    //4.2 change to have command port immediatly
                                    if (data.EndsWith("8301"))
                                    {
                                        // A line ending in 8301 also marks the command port as
                                        // present, so no heartbeat on this socket is rewritten
                                        // after it.
                                        commandPortCreated = true;
                                    }

                                    // Only valid lines are acked and recorded. Anything else gets
                                    // a NAK, including every plain heartbeat after the first,
                                    // since a one-word line other than the command-port word fails
                                    // validation.
                                    if (DistributorMsg.IsValidMsg(data))
                                    {
                                        DistributorMsg msg = new DistributorMsg(data);
                                        // The ack is sent before the map is updated, so the
                                        // distributor receives it even for a repeated hello that
                                        // changes nothing.
                                        _sock.SendAck();
                                        // A repeated hello returns false and queues nothing. A new
                                        // hello restarts the keep-alive timer and queues a connect
                                        // pass, and every accepted goodbye queues a disconnect
                                        // pass.
                                        if (UpdateConnectedDBDevices(slicedbHost, msg))
                                        {
                                            if (msg.IsConnect)
                                            {
                                                lastUpdate = DateTime.Now;
                                                SerialUpdateActionQueue.EnqueueConnect();
                                            }
                                            else
                                            {
                                                SerialUpdateActionQueue.EnqueueDisconnect();
                                            }
                                        }
                                        // A goodbye while keep-alive and the command port are both
                                        // on closes the socket, which ends this inner loop.
                                        if (CommandPortConnected && KeepAliveEnabled && !msg.IsConnect)
                                        {
                                            _sock.Disconnect();
                                        }
                                    }
                                    else
                                    {
                                        // Sent for every line that fails validation, including an
                                        // empty line returned by a successful read.
                                        _sock.SendNak();
                                    }
                                }
                            }
                        }
                }
                catch (ThreadAbortException)
                {
                    // An abort ends the outer loop. Other exceptions are logged, and the loop
                    // tries to reconnect after a second while the run flag holds.
                    break;
                }
                catch (Exception e)
                {
                    APILogger.Log("distributor link to", slicedbHost, "failed:", e.Message);
                    // Waiting on the kill event instead of sleeping lets a stop request cut the
                    // one-second pause short.
                    _bKillSliceDBThread.WaitOne(1000, false);
                }
                finally
                {
                    // Runs after every pass, so each dropped socket clears the map and queues a
                    // disconnect pass, unless keep-alive has taken over.
                    if (!KeepAliveEnabled)
                    {
                        RemoveAll();
                    }
                    // Clearing these fields when the loop ends, and then signalling, is the other
                    // half of the setter's handshake. The setter relies on the thread field being
                    // null once the wait returns. A listener that reconnects keeps both.
                    if (!_bRunSliceDBThread)
                    {
                        _slicedbListenerThread = null;
                        _sliceDBHostName = null;
                    }
                    _slicedbSignalEvent.Set();
                }

            }
        }

        /// <summary>
        /// Every disconnect report marks the distributor link as asked to close. The three Ethernet
        /// models tested below also make the factory report a removal, and every report then goes
        /// on to the base handler.
        /// </summary>
        public override void ReportDisconnect(object obj)
        {
            _slicedbShouldDisconnect = true;

            if (obj is SLICE6<EthernetConnection>)
            {
                factory.ReportRemoved();
            }
            else if (obj is SLICE6DB<EthernetConnection>)
            {
                factory.ReportRemoved();
            }
            else if (obj is TSRAIR<EthernetConnection>)
            {
                factory.ReportRemoved();
            }
            base.ReportDisconnect(obj);
        }

        /// <summary>
        /// Builds the list of connect strings announced for one model. Every message of that model
        /// in every host's list counts, hello and seed alike, so a device is listed from its first
        /// hello until a goodbye removes its entries. A type with no case below gives an empty
        /// list.
        /// </summary>
        private List<string> GetConnectedEthernetDeviceString(ConnectedDevice.DASType dasType)
        {
            List<string> devs = new List<string>();

            if (_connectedDBDevices == null)
            {
                return devs;
            }

            // The lock covers the whole switch, so the listener cannot change a list while strings
            // are gathered. The duplicate pass after the switch works on the local copy.
            lock (_connectedDBDevicesLock)
            switch (dasType)
            {
                case ConnectedDevice.DASType.ETHERNET_SLICE:
                    foreach (var KVP in _connectedDBDevices)
                    {
                        var listEt = (from msg in KVP.Value
                                      where msg.IsSlice
                                      select msg.ConnectString);

                        if ((listEt != null) &&
                           (listEt.Count() > 0))
                        {
                            devs.AddRange(listEt.ToArray());
                        }
                    }
                    break;
                case ConnectedDevice.DASType.ETHERNET_RIBEYE:
                    foreach (var KVP in _connectedDBDevices)
                    {
                        var listEt = (from msg in KVP.Value
                                      where msg.IsRibeye
                                      select msg.ConnectString);

                        if ((listEt != null) &&
                           (listEt.Count() > 0))
                        {
                            devs.AddRange(listEt.ToArray());
                        }
                    }
                    break;
                case ConnectedDevice.DASType.ETHERNET_SLICE1_5:
                    foreach (var KVP in _connectedDBDevices)
                    {
                        var listEt = (from msg in KVP.Value
                                      where msg.IsSlice_1_5
                                      select msg.ConnectString);

                        if ((listEt != null) &&
                           (listEt.Count() > 0))
                        {
                            devs.AddRange(listEt.ToArray());
                        }
                    }
                    break;
                case ConnectedDevice.DASType.ETHERNET_SLICE2:
                    foreach (var KVP in _connectedDBDevices)
                    {
                        var listEt = (from msg in KVP.Value
                                      where msg.IsSlice2
                                      select msg.ConnectString);

                        if ((listEt != null) &&
                           (listEt.Count() > 0))
                        {
                            devs.AddRange(listEt.ToArray());
                        }
                    }
                    break;
                case ConnectedDevice.DASType.ETHERNET_SLICE6:
                    foreach (var KVP in _connectedDBDevices)
                    {
                        // Only the SLICE6 query removes duplicates per host. The pass after the
                        // switch removes duplicates for every model across all hosts.
                        var listEt = (from msg in KVP.Value
                                      where msg.IsSlice_6
                                      select msg.ConnectString).Distinct();

                        if ((listEt != null) &&
                           (listEt.Count() > 0))
                        {
                            devs.AddRange(listEt.ToArray());
                        }
                    }
                    break;
                case ConnectedDevice.DASType.ETHERNET_SLICE6AIR:
                    foreach (var KVP in _connectedDBDevices)
                    {
                        var listEt = (from msg in KVP.Value
                                      where msg.IsSlice_6_AIR
                                      select msg.ConnectString);

                        if ((listEt != null) &&
                           (listEt.Count() > 0))
                        {
                            devs.AddRange(listEt.ToArray());
                        }
                    }
                    break;

                case ConnectedDevice.DASType.ETHERNET_SLICETC:
                   foreach (var KVP in _connectedDBDevices)
                    {
                        var listEt = (from msg in KVP.Value
                                      where msg.IsSlice_TC
                                      select msg.ConnectString);

                        if ((listEt != null) &&
                           (listEt.Count() > 0))
                        {
                            devs.AddRange(listEt.ToArray());
                        }
                    }
                    break;
                case ConnectedDevice.DASType.ETHERNET_SLICE6ABR:
                    foreach (var KVP in _connectedDBDevices)
                    {
                        var listEt = (from msg in KVP.Value
                                      where msg.IsSlice_6_ABR
                                      select msg.ConnectString);

                        if ((listEt != null) &&
                           (listEt.Count() > 0))
                        {
                            devs.AddRange(listEt.ToArray());
                        }
                    }
                    break;
                case ConnectedDevice.DASType.ETHERNET_SLICE6DB:
                    foreach (var KVP in _connectedDBDevices)
                    {
                        var listEt = (from msg in KVP.Value
                                      where msg.IsSlice_6_DB
                                      select msg.ConnectString);

                        if ((listEt != null) &&
                           (listEt.Count() > 0))
                        {
                            devs.AddRange(listEt.ToArray());
                        }
                    }
                    break;
                case ConnectedDevice.DASType.ETHERNET_POWERPRO:
                    foreach (var KVP in _connectedDBDevices)
                    {
                        var listEt = (from msg in KVP.Value
                                      where msg.IsPowerPro
                                      select msg.ConnectString);

                        if ((listEt != null) &&
                           (listEt.Count() > 0))
                        {
                            devs.AddRange(listEt.ToArray());
                        }
                    }
                    break;
                case ConnectedDevice.DASType.ETHERNET_TSRAIR:
                    foreach (var KVP in _connectedDBDevices)
                    {
                        var listEt = (from msg in KVP.Value
                                      where msg.IsTSRAIR
                                      select msg.ConnectString);

                        if ((listEt != null) &&
                           (listEt.Count() > 0))
                        {
                            devs.AddRange(listEt.ToArray());
                        }
                    }
                    break;

                case ConnectedDevice.DASType.ETHERNET_SLICE6DB3:
                    foreach (var KVP in _connectedDBDevices)
                    {
                        var listEt = (from msg in KVP.Value
                                      where msg.IsSlice_6_DB_3
                                      select msg.ConnectString);

                        if ((listEt != null) &&
                           (listEt.Count() > 0))
                        {
                            devs.AddRange(listEt.ToArray());
                        }
                    }
                    break;

                case ConnectedDevice.DASType.ETHERNET_SLICEPRODB:
                    foreach (var KVP in _connectedDBDevices)
                    {
                        var listEt = (from msg in KVP.Value
                                      where msg.IsSlice_PRO_DB
                                      select msg.ConnectString);

                        if ((listEt != null) &&
                           (listEt.Count() > 0))
                        {
                            devs.AddRange(listEt.ToArray());
                        }
                    }
                    break;
            }

            // Keeps the first copy of each string in its original order. Example: [a, b, a]: at
            // i=2 IndexOf(a) is 0, so the later a is removed; at i=1 IndexOf(b) is 1, so b stays;
            // the result is [a, b]. Index 0 can never be a later copy, so the loop stops before
            // it.
            for (int i = devs.Count - 1; i > 0; i--)
                if (devs.IndexOf(devs[i]) < i)
                    devs.RemoveAt(i);

            return devs;

        }

        /// <summary>
        /// Lists one command-port address per host, the host key with :8201 appended, for the SDB
        /// pass. The list is empty when the factory does not allow the SDB command port.
        /// </summary>
        private List<string> GetConnectedEthernetDeviceSDBString(bool slice)
        {
            List<string> devs = new List<string>();
            if (!factory.AllowSDBCommandPort)
            {
                return devs;
            }

            if (_connectedDBDevices == null)
            {
                return devs;
            }
            // The lock covers the whole foreach over the host lists.
            lock (_connectedDBDevicesLock)
            foreach (var KVP in _connectedDBDevices)
            {
                // The model is judged from the seed message only. A host whose first unit was
                // SLICE6-family or TSRAIR gets no command-port entry, even if other models appear
                // later. A list emptied by goodbyes has no model to judge and keeps its entry.
                if (KVP.Value.Count > 0 && (KVP.Value.First().IsSlice6_Family || KVP.Value.First().IsTSRAIR))
                {
                    // SLDB commands should only be open with the boot loader on a legacy
                    // DAS as they can change the ip address. For SLD6, this isn't possible
                    // as the IP address is grabbed right off the adapter at connect.
                    continue;
                }
                devs.Add(KVP.Key + ":8201");
            }
            return devs;
        }

        /// <summary>
        /// Lists connect strings of devices whose link reports connected, taken from the base class
        /// snapshot rather than the distributor map. With slice true, every model except Ribeye is
        /// matched. With false, only Ribeye is matched.
        /// </summary>
        private List<string> GetActiveConnectedEthernetDeviceStrings(bool slice)
        {
            List<string> devs = new List<string>();

            if (_connectedDBDevices == null)
            {
                return devs;
            }

            // Each branch compares the device's type with a setup's GetDASType, so matching
            // follows whatever each setup reports. A connected device that matches no branch is
            // skipped.
            foreach (var d in ConnectedDevicesSnapshot())
            {
                if (d.dev.Comm.Connected)
                {
                    if (slice && d.dastype == sliceHandler.GetDASType())
                        devs.Add(d.dev.ConnectString);
                    else if (!slice && d.dastype == ribeyeHandler.GetDASType())
                        devs.Add(d.dev.ConnectString);
                    else if (slice && d.dastype == slice2Handler.GetDASType())
                        devs.Add(d.dev.ConnectString);
                    else if (slice && d.dastype == slice1_5Handler.GetDASType())
                        devs.Add(d.dev.ConnectString);
                    else if (slice && d.dastype == slice6Handler.GetDASType())
                        devs.Add(d.dev.ConnectString);
                    else if (slice && d.dastype == slice6airHandler.GetDASType())
                        devs.Add(d.dev.ConnectString);
                    else if (slice && d.dastype == slice6dbHandler.GetDASType())
                        devs.Add(d.dev.ConnectString);
                    else if (slice && d.dastype == powerproHandler.GetDASType())
                        devs.Add(d.dev.ConnectString);
                    else if (slice && d.dastype == tsrairHandler.GetDASType())
                        devs.Add(d.dev.ConnectString);
                    else if (slice && d.dastype == slice6db3Handler.GetDASType())
                        devs.Add(d.dev.ConnectString);
                    else if (slice && d.dastype == sliceprodbHandler.GetDASType())
                        devs.Add(d.dev.ConnectString);
                    else if (slice && d.dastype == slice6abrHandler.GetDASType())
                        devs.Add(d.dev.ConnectString);
                    else if (slice && d.dastype == SliceTCHandler.GetDASType())
                        devs.Add(d.dev.ConnectString);
                }
            }
            return devs;
        }

        /// <summary>
        /// Lists the connect strings of connected SLICE_DB devices from the base snapshot. The list
        /// is empty when the SDB command port is not allowed.
        /// </summary>
        private List<string> GetActiveConnectedEthernetSDBDeviceStrings(bool slice)
        {
            List<string> devs = new List<string>();
            if (!factory.AllowSDBCommandPort)
            {
                return devs;
            }

            if (_connectedDBDevices == null)
            {
                return devs;
            }

            foreach (var d in ConnectedDevicesSnapshot())
            {

                if (d.dev.Comm.Connected && d.dastype == ConnectedDevice.DASType.SLICE_DB)
                    devs.Add(d.dev.ConnectString);

            }

            return devs;
        }

        /// <summary>
        /// Each UpdateConnected method builds four delegates for ConnectNewDevices: the model's
        /// announced strings from the distributor map, the strings of devices already connected, a
        /// maker of a new communication object, and a builder that wraps a device around it. The
        /// model's DAS type, setup and timeout go with them.
        /// </summary>
        private void UpdateConnectedEthernetSlices()
        {
            DeviceHandling.GetDeviceStrings _gt = delegate()
            {
                return GetConnectedEthernetDeviceString(ConnectedDevice.DASType.ETHERNET_SLICE);
            };

            DeviceHandling.GetDeviceStrings _st = delegate()
            {
                // The active list covers all non-Ribeye models, not just SLICE, so every
                // SLICE-side pass receives the same list.
                return GetActiveConnectedEthernetDeviceStrings(true);
            };

            DeviceHandling.GetICommunication _gc = delegate()
            {
                return sliceHandler.GetICommunication();
            };

            DeviceHandling.GetIConnectedDevice _gd = delegate(ICommunication comm)
            {
                return sliceHandler.GetIConnectedDevice(comm);
            };

            ConnectNewDevices(_gt, _st, _gc, _gd, sliceHandler.GetDASType(), sliceHandler, ConnectEthernetSliceTimeout);

        }

        /// <summary>
        /// Same pattern for SLICE2, using ETHERNET_SLICE2 announcements, the SLICE2 setup and its
        /// own timeout.
        /// </summary>
        private void UpdateConnectedEthernetSlice2s()
        {
            DeviceHandling.GetDeviceStrings _gt = delegate()
            {
                return GetConnectedEthernetDeviceString(ConnectedDevice.DASType.ETHERNET_SLICE2);
            };

            DeviceHandling.GetDeviceStrings _st = delegate()
            {
                return GetActiveConnectedEthernetDeviceStrings(true);
            };

            DeviceHandling.GetICommunication _gc = delegate()
            {
                return slice2Handler.GetICommunication();
            };

            DeviceHandling.GetIConnectedDevice _gd = delegate(ICommunication comm)
            {
                return slice2Handler.GetIConnectedDevice(comm);
            };

            ConnectNewDevices(_gt, _st, _gc, _gd, slice2Handler.GetDASType(), slice2Handler, ConnectEthernetSlice2Timeout);
        }

        private void UpdateConnectedEthernetSlice1_5s()
        {
            DeviceHandling.GetDeviceStrings _gt = delegate()
            {
                // ETHERNET_SLICE1_5 announcements include the command-port entries the listener
                // injects, because DistributorMsg marks those as SLICE 1.5 hellos.
                return GetConnectedEthernetDeviceString(ConnectedDevice.DASType.ETHERNET_SLICE1_5);
            };

            DeviceHandling.GetDeviceStrings _st = delegate()
            {
                return GetActiveConnectedEthernetDeviceStrings(true);
            };

            DeviceHandling.GetICommunication _gc = delegate()
            {
                return slice1_5Handler.GetICommunication();
            };

            DeviceHandling.GetIConnectedDevice _gd = delegate(ICommunication comm)
            {
                return slice1_5Handler.GetIConnectedDevice(comm);
            };

            ConnectNewDevices(_gt, _st, _gc, _gd, slice1_5Handler.GetDASType(), slice1_5Handler, ConnectEthernetSlice1_5Timeout);
        }

        private void UpdateConnectedEthernetSlice6s()
        {
            DeviceHandling.GetDeviceStrings _gt = delegate()
            {
                // The SLICE6 announcements come from the only query that removes duplicates per
                // host before the shared duplicate pass.
                return GetConnectedEthernetDeviceString(ConnectedDevice.DASType.ETHERNET_SLICE6);
            };

            DeviceHandling.GetDeviceStrings _st = delegate()
            {
                return GetActiveConnectedEthernetDeviceStrings(true);
            };

            DeviceHandling.GetICommunication _gc = delegate()
            {
                return slice6Handler.GetICommunication();
            };

            DeviceHandling.GetIConnectedDevice _gd = delegate(ICommunication comm)
            {
                return slice6Handler.GetIConnectedDevice(comm);
            };

            ConnectNewDevices(_gt, _st, _gc, _gd, slice6Handler.GetDASType(), slice6Handler, ConnectEthernetSlice6Timeout);
        }
        private void UpdateConnectedEthernetSlice6Airs()
        {
            DeviceHandling.GetDeviceStrings _gt = delegate()
            {
                // SLICE6 Air announcements, paired with the Air setup and the Air timeout.
                return GetConnectedEthernetDeviceString(ConnectedDevice.DASType.ETHERNET_SLICE6AIR);
            };

            DeviceHandling.GetDeviceStrings _st = delegate()
            {
                return GetActiveConnectedEthernetDeviceStrings(true);
            };

            DeviceHandling.GetICommunication _gc = delegate()
            {
                return slice6airHandler.GetICommunication();
            };

            DeviceHandling.GetIConnectedDevice _gd = delegate(ICommunication comm)
            {
                return slice6airHandler.GetIConnectedDevice(comm);
            };

            ConnectNewDevices(_gt, _st, _gc, _gd, slice6airHandler.GetDASType(), slice6airHandler, ConnectEthernetSlice6AirTimeout);
        }

        /// <summary>
        /// Update the SLICE 6 ABR DAS's
        /// </summary>
        private void UpdateConnectedEthernetSlice6ABRs()
        {
            DeviceHandling.GetDeviceStrings _gt = delegate()
            {
                // SLICE6 ABR announcements are those whose type token matched the ABR type string
                // in DistributorMsg.
                return GetConnectedEthernetDeviceString(ConnectedDevice.DASType.ETHERNET_SLICE6ABR);
            };

            DeviceHandling.GetDeviceStrings _st = delegate()
            {
                return GetActiveConnectedEthernetDeviceStrings(true);
            };

            DeviceHandling.GetICommunication _gc = delegate()
            {
                return slice6abrHandler.GetICommunication();
            };

            DeviceHandling.GetIConnectedDevice _gd = delegate(ICommunication comm)
            {
                return slice6abrHandler.GetIConnectedDevice(comm);
            };

            ConnectNewDevices(_gt, _st, _gc, _gd, slice6abrHandler.GetDASType(), slice6abrHandler, ConnectEthernetSlice6ABRTimeout);
        }
        private void UpdateConnectedEthernetSliceTC()
        {
            DeviceHandling.GetDeviceStrings _gt = delegate ()
            {
                // SLICE TC announcements, paired with the TC setup and the TC timeout.
                return GetConnectedEthernetDeviceString(ConnectedDevice.DASType.ETHERNET_SLICETC);
            };

            DeviceHandling.GetDeviceStrings _st = delegate ()
            {
                return GetActiveConnectedEthernetDeviceStrings(true);
            };

            DeviceHandling.GetICommunication _gc = delegate ()
            {
                return SliceTCHandler.GetICommunication();
            };

            DeviceHandling.GetIConnectedDevice _gd = delegate (ICommunication comm)
            {
                return SliceTCHandler.GetIConnectedDevice(comm);
            };

            ConnectNewDevices(_gt, _st, _gc, _gd, SliceTCHandler.GetDASType(), SliceTCHandler, ConnectEthernetSliceTCTimeout);
        }

        private void UpdateConnectedEthernetSlice6DBs()
        {
            DeviceHandling.GetDeviceStrings _gt = delegate()
            {
                // SLICE6 DB announcements. The plain and DB3 type strings are matched exactly, so
                // a DB3 line never counts here.
                return GetConnectedEthernetDeviceString(ConnectedDevice.DASType.ETHERNET_SLICE6DB);
            };

            DeviceHandling.GetDeviceStrings _st = delegate()
            {
                return GetActiveConnectedEthernetDeviceStrings(true);
            };

            DeviceHandling.GetICommunication _gc = delegate()
            {
                return slice6dbHandler.GetICommunication();
            };

            DeviceHandling.GetIConnectedDevice _gd = delegate(ICommunication comm)
            {
                return slice6dbHandler.GetIConnectedDevice(comm);
            };

            ConnectNewDevices(_gt, _st, _gc, _gd, slice6dbHandler.GetDASType(), slice6dbHandler, ConnectEthernetSlice6DBTimeout);
        }

        private void UpdateConnectedEthernetPowerPros()
        {
            DeviceHandling.GetDeviceStrings _gt = delegate()
            {
                // PowerPro announcements, paired with the PowerPro setup and the PowerPro timeout.
                return GetConnectedEthernetDeviceString(ConnectedDevice.DASType.ETHERNET_POWERPRO);
            };

            DeviceHandling.GetDeviceStrings _st = delegate()
            {
                return GetActiveConnectedEthernetDeviceStrings(true);
            };

            DeviceHandling.GetICommunication _gc = delegate()
            {
                return powerproHandler.GetICommunication();
            };

            DeviceHandling.GetIConnectedDevice _gd = delegate(ICommunication comm)
            {
                return powerproHandler.GetIConnectedDevice(comm);
            };

            ConnectNewDevices(_gt, _st, _gc, _gd, powerproHandler.GetDASType(), powerproHandler, ConnectEthernetPProTimeout);
        }

        private void UpdateConnectedEthernetTSRAIRs()
        {
            DeviceHandling.GetDeviceStrings _gt = delegate()
            {
                // TSRAIR announcements. TSRAIR hosts, like SLICE6-family hosts, get no SDB
                // command-port entry.
                return GetConnectedEthernetDeviceString(ConnectedDevice.DASType.ETHERNET_TSRAIR);
            };

            DeviceHandling.GetDeviceStrings _st = delegate()
            {
                return GetActiveConnectedEthernetDeviceStrings(true);
            };

            DeviceHandling.GetICommunication _gc = delegate()
            {
                return tsrairHandler.GetICommunication();
            };

            DeviceHandling.GetIConnectedDevice _gd = delegate(ICommunication comm)
            {
                return tsrairHandler.GetIConnectedDevice(comm);
            };

            ConnectNewDevices(_gt, _st, _gc, _gd, tsrairHandler.GetDASType(), tsrairHandler, ConnectEthernetTsrAirTimeout);
        }

        private void UpdateConnectedEthernetSlice6DB3s()
        {
            DeviceHandling.GetDeviceStrings _gt = delegate()
            {
                // SLICE6 DB3 announcements, paired with the DB3 setup and the DB3 timeout.
                return GetConnectedEthernetDeviceString(ConnectedDevice.DASType.ETHERNET_SLICE6DB3);
            };

            DeviceHandling.GetDeviceStrings _st = delegate()
            {
                return GetActiveConnectedEthernetDeviceStrings(true);
            };

            DeviceHandling.GetICommunication _gc = delegate()
            {
                return slice6db3Handler.GetICommunication();
            };

            DeviceHandling.GetIConnectedDevice _gd = delegate(ICommunication comm)
            {
                return slice6db3Handler.GetIConnectedDevice(comm);
            };

            ConnectNewDevices(_gt, _st, _gc, _gd, slice6db3Handler.GetDASType(), slice6db3Handler, ConnectEthernetSlice6DB3Timeout);
        }

        private void UpdateConnectedEthernetSliceProDBs()
        {
            DeviceHandling.GetDeviceStrings _gt = delegate ()
            {
                // SLICE PRO DB announcements, paired with the PRO DB setup and its own timeout.
                return GetConnectedEthernetDeviceString(ConnectedDevice.DASType.ETHERNET_SLICEPRODB);
            };

            DeviceHandling.GetDeviceStrings _st = delegate ()
            {
                return GetActiveConnectedEthernetDeviceStrings(true);
            };

            DeviceHandling.GetICommunication _gc = delegate ()
            {
                return sliceprodbHandler.GetICommunication();
            };

            DeviceHandling.GetIConnectedDevice _gd = delegate (ICommunication comm)
            {
                return sliceprodbHandler.GetIConnectedDevice(comm);
            };

            ConnectNewDevices(_gt, _st, _gc, _gd, sliceprodbHandler.GetDASType(), sliceprodbHandler, ConnectEthernetSliceProDBTimeout);
        }

        /// <summary>
        /// The SDB pass compares the host:8201 entries with connected SLICE_DB devices and opens
        /// each new link as a fresh EthernetSliceDB. It shares the SLICE timeout.
        /// </summary>
        private void UpdateConnectedEthernetSDBs()
        {
            DeviceHandling.GetDeviceStrings _gt = delegate()
            {
                return GetConnectedEthernetDeviceSDBString(true);
            };

            DeviceHandling.GetDeviceStrings _st = delegate()
            {
                return GetActiveConnectedEthernetSDBDeviceStrings(true);
            };

            DeviceHandling.GetICommunication _gc = delegate()
            {
                return new EthernetSliceDB();
            };

            DeviceHandling.GetIConnectedDevice _gd = delegate (ICommunication comm)
            {
                // The SLICE setup must be an EthernetSliceHandling, or this cast throws
                // InvalidCastException when a device is built.
                return ((EthernetSliceHandling)sliceHandler).GetIConnectedSDBDevice(comm);
            };

            // SLICE_DB is passed as the DAS type, with the SLICE setup as the handler.
            ConnectNewDevices(_gt, _st, _gc, _gd, ConnectedDevice.DASType.SLICE_DB, sliceHandler, ConnectEthernetSliceTimeout);

        }

        /// <summary>
        /// This is used to update all of the devices that are currently
        /// known to the factory
        /// </summary>
        protected override void UpdateConnectedDevices()
        {
            // Undoes DetachAllDevices. The first pass after a detach lets the socket connect
            // again, clears the disconnect request and releases anything waiting on the
            // can-connect event.
            if (!_slicedbCanConnect)
            {
                _slicedbCanConnect = true;
                _slicedbShouldDisconnect = false;
                _slicedbCanConnectEvent.Set();
            }

            // The models run in this fixed order on every pass. The SDB step comes right after
            // SLICE and runs only when the factory allows the SDB command port.
            UpdateConnectedEthernetSlices();
            if (factory.AllowSDBCommandPort)
            {
                UpdateConnectedEthernetSDBs();
            }
            UpdateConnectedEthernetRibeyes();
            UpdateConnectedEthernetSlice2s();
            UpdateConnectedEthernetSlice1_5s();
            UpdateConnectedEthernetSlice6s();
            UpdateConnectedEthernetSlice6Airs();
            UpdateConnectedEthernetSlice6ABRs();
            UpdateConnectedEthernetSlice6DBs();
            UpdateConnectedEthernetPowerPros();
            UpdateConnectedEthernetTSRAIRs();
            UpdateConnectedEthernetSlice6DB3s();
            UpdateConnectedEthernetSliceProDBs();
            UpdateConnectedEthernetSliceTC();
        }



        /// <summary>
        /// Each UpdateDisconnected method gives DisconnectRemovedDevices the model's announced
        /// strings, a filter that picks that model's devices, a getter for a device's communication
        /// object, and the DAS type and timeout.
        /// </summary>
        private void UpdateDisconnectedEthernetSlices()
        {
            DeviceHandling.GetDeviceStrings _gt = delegate()
            {
                return GetConnectedEthernetDeviceString(ConnectedDevice.DASType.ETHERNET_SLICE);
            };

            DeviceHandling.DASTypeFilter _uf = delegate(ConnectedDevice dev)
            {
                return sliceHandler.IsCorrectType(dev);
            };

            DeviceHandling.ConnectedDevice2Communication _cd = delegate(ConnectedDevice dev)
            {
                return sliceHandler.GetICommunication(dev);
            };

            DisconnectRemovedDevices(_gt, _uf, _cd, sliceHandler.GetDASType(), ConnectEthernetSliceTimeout);
        }

        /// <summary>
        /// SLICE2 version: ETHERNET_SLICE2 announcements, a SLICE2 type filter and the SLICE2
        /// timeout.
        /// </summary>
        private void UpdateDisconnectedEthernetSlice2s()
        {
            DeviceHandling.GetDeviceStrings _gt = delegate()
            {
                return GetConnectedEthernetDeviceString(ConnectedDevice.DASType.ETHERNET_SLICE2);
            };

            DeviceHandling.DASTypeFilter _uf = delegate(ConnectedDevice dev)
            {
                return slice2Handler.IsCorrectType(dev);
            };

            DeviceHandling.ConnectedDevice2Communication _cd = delegate(ConnectedDevice dev)
            {
                return slice2Handler.GetICommunication(dev);
            };

            DisconnectRemovedDevices(_gt, _uf, _cd, slice2Handler.GetDASType(), ConnectEthernetSlice2Timeout);
        }

        /// <summary>
        /// SLICE 1.5 version. Its announced list still holds any injected command-port entry until
        /// a goodbye or RemoveAll clears it.
        /// </summary>
        private void UpdateDisconnectedEthernetSlice1_5s()
        {
            DeviceHandling.GetDeviceStrings _gt = delegate()
            {
                return GetConnectedEthernetDeviceString(ConnectedDevice.DASType.ETHERNET_SLICE1_5);
            };

            DeviceHandling.DASTypeFilter _uf = delegate(ConnectedDevice dev)
            {
                return slice1_5Handler.IsCorrectType(dev);
            };

            DeviceHandling.ConnectedDevice2Communication _cd = delegate(ConnectedDevice dev)
            {
                return slice1_5Handler.GetICommunication(dev);
            };

            DisconnectRemovedDevices(_gt, _uf, _cd, slice1_5Handler.GetDASType(), ConnectEthernetSlice1_5Timeout);
        }

        /// <summary>
        /// SLICE6 version, built on the same duplicate-free announcement list as the SLICE6 connect
        /// pass.
        /// </summary>
        private void UpdateDisconnectedEthernetSlice6s()
        {
            DeviceHandling.GetDeviceStrings _gt = delegate()
            {
                return GetConnectedEthernetDeviceString(ConnectedDevice.DASType.ETHERNET_SLICE6);
            };

            DeviceHandling.DASTypeFilter _uf = delegate(ConnectedDevice dev)
            {
                return slice6Handler.IsCorrectType(dev);
            };

            DeviceHandling.ConnectedDevice2Communication _cd = delegate(ConnectedDevice dev)
            {
                return slice6Handler.GetICommunication(dev);
            };

            DisconnectRemovedDevices(_gt, _uf, _cd, slice6Handler.GetDASType(), ConnectEthernetSlice6Timeout);
        }
        /// <summary>
        /// SLICE TC version: TC announcements, the TC type filter and the TC timeout.
        /// </summary>
        private void UpdateDisconnectedEthernetSliceTC()
        {
            DeviceHandling.GetDeviceStrings _gt = delegate ()
            {
                return GetConnectedEthernetDeviceString(ConnectedDevice.DASType.ETHERNET_SLICETC);
            };

            DeviceHandling.DASTypeFilter _uf = delegate (ConnectedDevice dev)
            {
                return SliceTCHandler.IsCorrectType(dev);
            };

            DeviceHandling.ConnectedDevice2Communication _cd = delegate (ConnectedDevice dev)
            {
                return SliceTCHandler.GetICommunication(dev);
            };

            DisconnectRemovedDevices(_gt, _uf, _cd, SliceTCHandler.GetDASType(), ConnectEthernetSliceTCTimeout);
        }
        private void UpdateDisconnectedEthernetSlice6Airs()
        {
            DeviceHandling.GetDeviceStrings _gt = delegate()
            {
                return GetConnectedEthernetDeviceString(ConnectedDevice.DASType.ETHERNET_SLICE6AIR);
            };

            DeviceHandling.DASTypeFilter _uf = delegate(ConnectedDevice dev)
            {
                return slice6airHandler.IsCorrectType(dev);
            };

            DeviceHandling.ConnectedDevice2Communication _cd = delegate(ConnectedDevice dev)
            {
                return slice6airHandler.GetICommunication(dev);
            };

            DisconnectRemovedDevices(_gt, _uf, _cd, slice6Handler.GetDASType(), ConnectEthernetSlice6AirTimeout);
        }

        private void UpdateDisconnectedEthernetSlice6ABRs()
        {
            DeviceHandling.GetDeviceStrings _gt = delegate()
            {
                return GetConnectedEthernetDeviceString(ConnectedDevice.DASType.ETHERNET_SLICE6ABR);
            };

            DeviceHandling.DASTypeFilter _uf = delegate(ConnectedDevice dev)
            {
                return slice6abrHandler.IsCorrectType(dev);
            };

            DeviceHandling.ConnectedDevice2Communication _cd = delegate(ConnectedDevice dev)
            {
                return slice6abrHandler.GetICommunication(dev);
            };

            DisconnectRemovedDevices(_gt, _uf, _cd, slice6Handler.GetDASType(), ConnectEthernetSlice6ABRTimeout);
        }

        /// <summary>
        /// SLICE6 DB version: DB announcements, the DB type filter and the DB timeout.
        /// </summary>
        private void UpdateDisconnectedEthernetSlice6DBs()
        {
            DeviceHandling.GetDeviceStrings _gt = delegate()
            {
                return GetConnectedEthernetDeviceString(ConnectedDevice.DASType.ETHERNET_SLICE6DB);
            };

            DeviceHandling.DASTypeFilter _uf = delegate(ConnectedDevice dev)
            {
                return slice6dbHandler.IsCorrectType(dev);
            };

            DeviceHandling.ConnectedDevice2Communication _cd = delegate(ConnectedDevice dev)
            {
                return slice6dbHandler.GetICommunication(dev);
            };

            DisconnectRemovedDevices(_gt, _uf, _cd, slice6dbHandler.GetDASType(), ConnectEthernetSlice6DBTimeout);
        }

        /// <summary>
        /// PowerPro version: PowerPro announcements, the PowerPro filter and the PowerPro timeout.
        /// </summary>
        private void UpdateDisconnectedEthernetPowerPros()
        {
            DeviceHandling.GetDeviceStrings _gt = delegate()
            {
                return GetConnectedEthernetDeviceString(ConnectedDevice.DASType.ETHERNET_POWERPRO);
            };

            DeviceHandling.DASTypeFilter _uf = delegate(ConnectedDevice dev)
            {
                return powerproHandler.IsCorrectType(dev);
            };

            DeviceHandling.ConnectedDevice2Communication _cd = delegate(ConnectedDevice dev)
            {
                return powerproHandler.GetICommunication(dev);
            };

            DisconnectRemovedDevices(_gt, _uf, _cd, powerproHandler.GetDASType(), ConnectEthernetPProTimeout);
        }

        /// <summary>
        /// TSRAIR version: TSRAIR announcements, the TSRAIR filter and the TSRAIR timeout.
        /// </summary>
        private void UpdateDisconnectedEthernetTSRAIRs()
        {
            DeviceHandling.GetDeviceStrings _gt = delegate()
            {
                return GetConnectedEthernetDeviceString(ConnectedDevice.DASType.ETHERNET_TSRAIR);
            };

            DeviceHandling.DASTypeFilter _uf = delegate(ConnectedDevice dev)
            {
                return tsrairHandler.IsCorrectType(dev);
            };

            DeviceHandling.ConnectedDevice2Communication _cd = delegate(ConnectedDevice dev)
            {
                return tsrairHandler.GetICommunication(dev);
            };

            DisconnectRemovedDevices(_gt, _uf, _cd, tsrairHandler.GetDASType(), ConnectEthernetTsrAirTimeout);
        }

        /// <summary>
        /// SLICE6 DB3 version: DB3 announcements, the DB3 filter and the DB3 timeout.
        /// </summary>
        private void UpdateDisconnectedEthernetSlice6DB3s()
        {
            DeviceHandling.GetDeviceStrings _gt = delegate()
            {
                return GetConnectedEthernetDeviceString(ConnectedDevice.DASType.ETHERNET_SLICE6DB3);
            };

            DeviceHandling.DASTypeFilter _uf = delegate(ConnectedDevice dev)
            {
                return slice6db3Handler.IsCorrectType(dev);
            };

            DeviceHandling.ConnectedDevice2Communication _cd = delegate(ConnectedDevice dev)
            {
                return slice6db3Handler.GetICommunication(dev);
            };

            DisconnectRemovedDevices(_gt, _uf, _cd, slice6db3Handler.GetDASType(), ConnectEthernetSlice6DB3Timeout);
        }

        /// <summary>
        /// SLICE PRO DB version: PRO DB announcements, the PRO DB filter and its timeout.
        /// </summary>
        private void UpdateDisconnectedEthernetSliceProDBs()
        {
            DeviceHandling.GetDeviceStrings _gt = delegate ()
            {
                return GetConnectedEthernetDeviceString(ConnectedDevice.DASType.ETHERNET_SLICEPRODB);
            };

            DeviceHandling.DASTypeFilter _uf = delegate (ConnectedDevice dev)
            {
                return sliceprodbHandler.IsCorrectType(dev);
            };

            DeviceHandling.ConnectedDevice2Communication _cd = delegate (ConnectedDevice dev)
            {
                return sliceprodbHandler.GetICommunication(dev);
            };

            DisconnectRemovedDevices(_gt, _uf, _cd, sliceprodbHandler.GetDASType(), ConnectEthernetSliceProDBTimeout);
        }


        /// <summary>
        /// Thie function is used to update all of the devices that are not
        /// active anymore
        /// </summary>
        protected override void UpdateDisconnectedDevices()
        {
            // Same model order as the connect pass, but with no SDB step.
            UpdateDisconnectedEthernetSlices();
            UpdateDisconnectedEthernetRibeyes();
            UpdateDisconnectedEthernetSlice2s();
            UpdateDisconnectedEthernetSlice1_5s();
            UpdateDisconnectedEthernetSlice6s();
            UpdateDisconnectedEthernetSlice6Airs();
            UpdateDisconnectedEthernetSlice6ABRs();
            UpdateDisconnectedEthernetSlice6DBs();
            UpdateDisconnectedEthernetPowerPros();
            UpdateDisconnectedEthernetTSRAIRs();
            UpdateDisconnectedEthernetSlice6DB3s();
            UpdateDisconnectedEthernetSliceProDBs();
            UpdateDisconnectedEthernetSliceTC();
        }


        /// <summary>
        /// This is used to update all of the devices that are newly
        /// connected to the system
        /// </summary>
        /// 
        private void UpdateConnectedEthernetRibeyes()
        {
            DeviceHandling.GetDeviceStrings _gt = delegate()
            {
                return GetConnectedEthernetDeviceString(ConnectedDevice.DASType.ETHERNET_RIBEYE);
            };

            DeviceHandling.GetDeviceStrings _st = delegate()
            {
                // Passing false limits the active list to connected Ribeye devices.
                return GetActiveConnectedEthernetDeviceStrings(false);
            };

            DeviceHandling.GetICommunication _gc = delegate()
            {
                return ribeyeHandler.GetICommunication();
            };

            DeviceHandling.GetIConnectedDevice _gd = delegate(ICommunication comm)
            {
                return ribeyeHandler.GetIConnectedDevice(comm);
            };

            ConnectNewDevices(_gt, _st, _gc, _gd, ribeyeHandler.GetDASType(), ribeyeHandler, ConnectEthernetRibeyeTimeout);
        }

        /// <summary>
        /// This is used to update all of the devices that are no longer
        /// connected to the system
        /// </summary>
        private void UpdateDisconnectedEthernetRibeyes()
        {
            // The same three delegates as the other disconnect passes, written inline.
            this.DisconnectRemovedDevices(delegate()
            {
                return GetConnectedEthernetDeviceString(ConnectedDevice.DASType.ETHERNET_RIBEYE);
            },
            delegate(ConnectedDevice dev)
            {
                return ribeyeHandler.IsCorrectType(dev);
            },
            delegate(ConnectedDevice dev)
            {
                return ribeyeHandler.GetICommunication(dev);
            },
            ribeyeHandler.GetDASType(),
            ConnectEthernetRibeyeTimeout);
        }

        /// <summary>
        /// Try to quickly remove our list of devices
        /// </summary>
        private void RemoveAll()
        {
            // Clears every host's entries under the lock and queues one disconnect pass on
            // SerialUpdateActionQueue.
            lock (_connectedDBDevicesLock)
            {
                this._connectedDBDevices.Clear();
            }
            SerialUpdateActionQueue.EnqueueDisconnect();
        }

        public override void UpdateDeviceSetups()
        {
            // Each setup is told about this handler. All thirteen slots must be non-null, or the
            // call throws NullReferenceException.
            ribeyeHandler.SetHandler(this);
            sliceHandler.SetHandler(this);
            slice2Handler.SetHandler(this);
            slice1_5Handler.SetHandler(this);
            slice6Handler.SetHandler(this);
            slice6airHandler.SetHandler(this);
            slice6abrHandler.SetHandler(this);
            slice6dbHandler.SetHandler(this);
            powerproHandler.SetHandler(this);
            tsrairHandler.SetHandler(this);
            slice6db3Handler.SetHandler(this);
            sliceprodbHandler.SetHandler(this);
            SliceTCHandler.SetHandler(this);
        }

        #endregion Ethernet Device Handling

        /// <summary>
        /// A private class used to encode ethernet messages
        /// </summary>
        private class DistributorMsg
        {
            #region Member Variables
            /// <summary>
            /// Token positions in a three-part line: action, device type, connect string. Example:
            /// 'goodbye slice2base unitB' gives action goodbye, type slice2base and connect string
            /// unitB.
            /// </summary>
            private enum ResponseMsgPos { action_pos = 0, dev_type_pos, connect_string_pos }

            /// <summary>
            /// Any other token count is rejected, except the command-port form.
            /// </summary>
            private const int NUMBER_OF_TOKENS = 3;

            //These are the static message definitions
            private const string connect_action = "hello";
            /// <summary>
            /// Only IsValidMsg uses the goodbye text. The constructor treats every action other
            /// than hello as a disconnect.
            /// </summary>
            private const string disconnect_action = "goodbye";

            /// <summary>
            /// Device type strings, each compared exactly, including case, against the middle
            /// token.
            /// </summary>
            private const string slice_dev_type = "slicebase";
            private const string ribeye_dev_type = "ribeye";
            private const string slice2_dev_type = "slice2base";
            private const string slice_1_5_dev_type = "slice_1_5_base";
            private const string slice_6_dev_type = "slice6base";
            private const string slice_6_db_dev_type = "slice6db";
            private const string slice_6_air_dev_type = "slice6Air";
            private const string slice_6_abr_dev_type = "slice6_falcon";
            private const string power_pro_dev_type = "PowerPro";
            private const string tsrair_dev_type = "tsrair";
            private const string slice_6_db_3_dev_type = "slice6db3";
            private const string slice_pro_db_dev_type = "sliceprodb";
            private const string slice_tc_dev_type = "SliceTC";
            #endregion Member Variables

            #region Member Data Types
            /// <summary>
            /// Msg keeps the full line for repeat detection. The flags and ConnectString are public
            /// fields set by the constructor, which lets UpdateConnectedDBDevices flip IsConnect on
            /// its seed copy.
            /// </summary>
            public string Msg;
            public bool IsConnect, IsRibeye, IsSlice, IsSlice_1_5, IsSlice_6, IsSlice_6_AIR, IsSlice_6_ABR, IsSlice_6_DB, IsPowerPro, IsSlice2, IsTSRAIR, IsSlice_6_DB_3, IsSlice_PRO_DB, IsSlice_TC;
            public string ConnectString;

            /// <summary>
            /// True for eight of the thirteen models: SLICE6 and its Air, DB, DB3 and ABR variants,
            /// PowerPro, PRO DB and TC. SLICE, SLICE2, SLICE 1.5, Ribeye and TSRAIR are outside it.
            /// </summary>
            public bool IsSlice6_Family { get { return IsSlice_6 || IsSlice_6_AIR || IsSlice_6_DB || IsPowerPro || IsSlice_6_DB_3 || IsSlice_PRO_DB || IsSlice_6_ABR || IsSlice_TC; } }

            #endregion Member Data Types

            #region Constructor
            /// <summary>
            /// Splits the line on single spaces. Consecutive spaces create empty tokens and change
            /// the count, so 'hello  ribeye unitA' written with two spaces has four tokens.
            /// </summary>
            public DistributorMsg(string _msg)
            {
                Msg = _msg;

                var temp = Msg.Split(' ');
                if (temp.Length != NUMBER_OF_TOKENS)
                {
                    // The two-part command-port form becomes a SLICE 1.5 hello whose connect
                    // string is the second token. No other type flag is set.
                    if (temp.Length == 2 && temp[0] == COMMAND_PORT_CONNECT_OVERRIDE_MESSAGE)
                    {
                        IsConnect = true;
                        IsSlice_1_5 = true;
                        ConnectString = temp[1];
                        return;
                    }
                    // Any other shape throws ArgumentException that includes the line. Inside the
                    // listener's read loop, that exception reaches the general handler, which logs
                    // it and reconnects after the back-off.
                    throw new ArgumentException("DistributorMsg: Invalid message: " + Msg);
                }

                // Any action other than hello is read as a disconnect.
                IsConnect = temp[(int)ResponseMsgPos.action_pos] == connect_action;
                // The type strings are compared with exact case, so one differing letter fails
                // every flag.
                IsRibeye = temp[(int)ResponseMsgPos.dev_type_pos] == ribeye_dev_type;
                IsSlice = temp[(int)ResponseMsgPos.dev_type_pos] == slice_dev_type;
                IsSlice_1_5 = temp[(int)ResponseMsgPos.dev_type_pos] == slice_1_5_dev_type;
                IsSlice2 = temp[(int)ResponseMsgPos.dev_type_pos] == slice2_dev_type;
                IsSlice_6 = temp[(int)ResponseMsgPos.dev_type_pos] == slice_6_dev_type;
                IsSlice_6_AIR = temp[(int)ResponseMsgPos.dev_type_pos] == slice_6_air_dev_type;
                IsSlice_6_ABR = temp[(int)ResponseMsgPos.dev_type_pos] == slice_6_abr_dev_type;
                IsSlice_6_DB = temp[(int)ResponseMsgPos.dev_type_pos] == slice_6_db_dev_type;
                IsPowerPro = temp[(int)ResponseMsgPos.dev_type_pos] == power_pro_dev_type;
                IsTSRAIR = temp[(int)ResponseMsgPos.dev_type_pos] == tsrair_dev_type;
                IsSlice_6_DB_3 = temp[(int)ResponseMsgPos.dev_type_pos] == slice_6_db_3_dev_type;
                IsSlice_PRO_DB = temp[(int)ResponseMsgPos.dev_type_pos] == slice_pro_db_dev_type;
                IsSlice_TC = temp[(int)ResponseMsgPos.dev_type_pos] == slice_tc_dev_type;
                // The connect string is the third token exactly as sent. The per-model lists and
                // goodbye removal compare this value.
                ConnectString = temp[(int)ResponseMsgPos.connect_string_pos];
            }
            #endregion Constructor

            #region Member Functions
            /// <summary>
            /// This is used to validate a message
            /// </summary>
            /// <param name="_msg"></param>
            /// <returns></returns>
            public static bool IsValidMsg(string _msg)
            {
                // Null or empty lines, such as the listener's initial empty data, are invalid.
                if (string.IsNullOrEmpty(_msg))
                    return false;
                var temp = _msg.Split(' ');
                // For counts other than three only the first token is checked, so a line of any
                // length whose first token is the command-port word is accepted.
                if (temp.Length != NUMBER_OF_TOKENS)
                {
                    if (temp[0] == COMMAND_PORT_CONNECT_OVERRIDE_MESSAGE)
                    {
                        return true;
                    }
                    return false;
                }
                // The action must be exactly hello or goodbye.
                if (temp[(int)ResponseMsgPos.action_pos] != connect_action 
                    && temp[(int)ResponseMsgPos.action_pos] != disconnect_action)
                {
                    return false;
                }
                // The type must equal one of the thirteen type strings. Otherwise the listener
                // answers with a NAK.
                if (temp[(int)ResponseMsgPos.dev_type_pos] != slice_dev_type &&
                    temp[(int)ResponseMsgPos.dev_type_pos] != ribeye_dev_type &&
                    temp[(int)ResponseMsgPos.dev_type_pos] != slice2_dev_type &&
                    temp[(int)ResponseMsgPos.dev_type_pos] != slice_1_5_dev_type &&
                    temp[(int)ResponseMsgPos.dev_type_pos] != slice_6_dev_type &&
                    temp[(int)ResponseMsgPos.dev_type_pos] != slice_6_air_dev_type &&
                    temp[(int)ResponseMsgPos.dev_type_pos] != slice_6_abr_dev_type &&
                    temp[(int)ResponseMsgPos.dev_type_pos] != slice_6_db_dev_type &&
                    temp[(int)ResponseMsgPos.dev_type_pos] != power_pro_dev_type &&
                    temp[(int)ResponseMsgPos.dev_type_pos] != tsrair_dev_type &&
                    temp[(int)ResponseMsgPos.dev_type_pos] != slice_6_db_3_dev_type &&
                    temp[(int)ResponseMsgPos.dev_type_pos] != slice_pro_db_dev_type &&
                    temp[(int)ResponseMsgPos.dev_type_pos] != slice_tc_dev_type)
                {
                    
                    return false;
                }

                return true;
            }
            #endregion Member Functions
        }
    }
}
