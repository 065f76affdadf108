using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using RALMEDEX.DASLib.Command;
using RALMEDEX.DASLib.Communication;
using RALMEDEX.DASLib.Connection;
using RALMEDEX.DASLib.Connection.USBFramework;
using RALMEDEX.DASLib.DASResource;
using RALMEDEX.DASLib.Service;
using RALMEDEX.Utilities.Logging;
using System.Diagnostics;
using RALMEDEX.DASLib.Exceptions;

namespace RALMEDEX.DASLib.DASFactory
{
    using System.Runtime.InteropServices;

    /// <summary>
    /// Watches a fixed list of network hosts and reports a device as connected once a TCP connect
    /// to it succeeds, and as disconnected once a later attempt fails. Each host is "name" or
    /// "name:port", and the port defaults to 8000.
    /// </summary>
    internal class EthernetTDASHandling : DeviceHandling
	{
		internal delegate void SocketConnected(TDASSocket socket);

		internal delegate void SocketDisconnected(TDASSocket socket);

        /// <summary>
        /// This object is used to keep track of the lists of connected TDAS objects
        /// </summary>
        private static object TDASHOSTSLOCK = new object();

        /// <summary>
        /// Thread that listens to the network for connecting TDAS instruments
        /// </summary>
        private Thread TDASListenerThread;

        /// <summary>
        /// Signal that the TDAS thread has started
        /// </summary>
        readonly ManualResetEvent TDASSignalEvent = new ManualResetEvent(false);

        readonly ManualResetEvent _interrupt = new ManualResetEvent(false);

        /// <summary>
        /// The TDAS hosts that we will listen for
        /// If multiple hosts, it is comma delimited
        /// </summary>
        private string[] _TDASHostNames;

        public void Interrupt()
        {
            _interrupt.Set();
        }
        public string[] TDASHostNames
        {
            get
            {
                lock (TDASHOSTSLOCK)
                {
                    return _TDASHostNames;
                }
            }
            set
            {
                if (TDASListenerThread == null)
                {
					// With no listener running, a null or empty list or a blank first entry is
					// ignored, so no thread is started.
					if (value == null || value.Length < 1 || string.Empty == value[0])
					{
						return;
					}
                }
                else
                {
                    // if the thread is still running signal it to stop
                    this.TDASSignalEvent.Reset();
                    // Stopping is cooperative. The flag ends the loop, the interrupt cuts short
                    // the 3-second wait, and the listener sets TDASSignalEvent in its finally
                    // block. The wait is capped at 3000 ms, so a slow listener may still be
                    // running when the new one starts.
                    this._bKeepGoing = false;
                    this._interrupt.Set();
                    this.TDASSignalEvent.WaitOne(3000, false);
                }
                lock (TDASHOSTSLOCK)
                {
                    _TDASHostNames = value;
                }

                this.TDASSignalEvent.Reset();
                // The interrupt has to be cleared before the new thread starts, or its first wait
                // would return at once and end the loop after one pass.
                this._interrupt.Reset();
                this.TDASListenerThread = new Thread(this.TDASEventListenerTask);
                this.TDASListenerThread.IsBackground = true;
                this.TDASListenerThread.Start();
                // Blocks until the new listener has reset its lists and raised the keep-going
                // flag, so callers never see the old state after the setter returns.
                this.TDASSignalEvent.WaitOne();
            }
        }
		
		/// <summary>
		/// Only TDAS&lt;EthernetConnection&gt; objects are handled. The first socket whose
		/// "host:port" matches is marked unconnected, so the listener will dial it again on its
		/// next pass.
		/// </summary>
		public override void ReportDisconnect(Object obj)
		{
			RALMEDEX.DASLib.Service.TDAS<EthernetConnection> com = obj as RALMEDEX.DASLib.Service.TDAS<EthernetConnection>;
			if (null != com)
			{
				foreach (TDASSocket sock in _sockets)
				{
					if (sock.ConnectString == com.ConnectString)
					{
						sock.SetDisconnected();
						return;
					}
				}
			}
		}

        /// <summary>
        /// This array holds the names of the TDAS DASCommunicationDevices that have physically been 
        /// connected based upon the underlying TDAS listening mechanism available.
        /// </summary>
        readonly List<string> _connectedTDAS = new List<string>();
		readonly object _ConnectedDASLock = new object();

        readonly List<string> _ActiveDAS = new List<string>();

        public int ConnectEthernetTDASTimeout { get; set; }

        private IDeviceSetup tdasSetup { get; set; }

		public EthernetTDASHandling(DASFactory _factory, UpdateFinishedEventHandler _SerialUpdateFinished, IDeviceSetup _tdas) : base(_factory, _SerialUpdateFinished) 
        {
            tdasSetup = _tdas;
            this.ConnectEthernetTDASTimeout = 15000;
        }

		public override void Dispose()
		{
			try
			{
				if (null != TDASListenerThread)
				{
					TDASListenerThread.Abort();
				}
			}
			catch (Exception){}
			base.Dispose();
		}

		/// <summary>
		/// Disposes a snapshot of the list outside the lock, so a Dispose that reaches back into
		/// the handler does not run while the lock is held. Returns true if at least one device was
		/// disposed.
		/// </summary>
		internal override bool DetachAllDevices()
		{
			bool bRemoved = false; 

			List<ConnectedDevice> devList;
			lock (ConnectedDevicesLock) 
			{
				devList = new List<ConnectedDevice>(ConnectedDevices);
			}

			foreach (ConnectedDevice dev in devList)
			{
				dev.Dispose();
				bRemoved = true;
			}
			lock (ConnectedDevicesLock) 
			{
				ConnectedDevices.Clear();
			}
			return bRemoved;
		}

		/// <summary>
		/// Adds the endpoint only once, so repeated connect callbacks for one host do not create
		/// duplicate entries.
		/// </summary>
		internal void OnSocketConnect(TDASSocket socket)
        {
            lock (_ConnectedDASLock)
            {
                if (!_connectedTDAS.Contains(socket.ConnectString))
                {
                    _connectedTDAS.Add(socket.ConnectString);
                }
            }

            UpdateConnectedDevices();
        }

        /// <summary>
        /// A disconnect for an endpoint that was never recorded triggers no rescan.
        /// </summary>
        internal void OnSocketDisconnect(TDASSocket socket)
        {
            bool bRemoved = false;
            lock (_ConnectedDASLock)
            {
                if (_connectedTDAS.Contains(socket.ConnectString))
                {
                    bRemoved = true;
                    _connectedTDAS.Remove(socket.ConnectString);
                }
            }

            if (bRemoved)
            {
                UpdateDisconnectedDevices();
            }
        }

        #region Thread Delegates
        /// <summary>
        /// Thread task to sit and wait for connecting TDAS instruments.  This assumes
        /// that the _HostName parameter has been properly sent in.  If the _HostName is empty, it
        /// will become a no-op operation.
        /// Sends a <code>SIGNALEVENT</code> when the thread has finished waiting for an answer from
        /// the underlying system with respect to active TDAS instruments
        /// </summary>
        private void TDASEventListenerTask()
        {
            // The setter has already waited for the previous listener (up to 3 s) before this
            // thread starts. Clearing here means each listener run starts with empty lists.
            lock (_ConnectedDASLock)
            {
                _connectedTDAS.Clear();
                _ActiveDAS.Clear();
            }
            _bKeepGoing = true;

            // The setter is released here, before the sockets exist, so it returns while the first
            // connects are still being started.
            TDASSignalEvent.Set();

            try
            {
                // An empty host list falls through to finally, which still queues a disconnect and
                // sets the signal event.
                if (_TDASHostNames == null || _TDASHostNames.Length < 1)
                {
                    return;
                }
                _sockets = new TDASSocket[TDASHostNames.Length];
                for (int i = 0; i < TDASHostNames.Length; i++)
                {
                    _sockets[i] = new TDASSocket(TDASHostNames[i],
                        OnSocketConnect, OnSocketDisconnect);
                }

                try
                {
                    while (_bKeepGoing)
                    {
                        // Polls every 3 s. A set interrupt still runs one last CheckConnection2
                        // pass before the loop exits.
                        bool gotSignal = _interrupt.WaitOne(3000, false);

                        for (int i = 0; i < TDASHostNames.Length; i++)
                        {
                            _sockets[i].CheckConnection2();
                        }

                        if (gotSignal)
                        {
                            _bKeepGoing = false;
                        }
                    }
                }
                catch (ThreadInterruptedException)
                {
                    Trace.WriteLine("TDASListening thread interrupted, exitting thread");
                }
            }
            catch (ThreadAbortException ex)
            {
                Trace.WriteLine(ex.ToString());
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.ToString());
            }
            finally
            {
                // Whatever way the thread ends, it stops its probes, queues a disconnect of all
                // devices and clears the host list, so a later setter call always starts a fresh
                // listener.
                foreach (TDASSocket socket in _sockets ?? new TDASSocket[0])
                {
                    socket.Dispose();
                }
                RemoveAll();
                TDASListenerThread = null;
                _TDASHostNames = null;
                TDASSignalEvent.Set();
            }
        }
        #endregion

        #region Device Updates
        private List<string> GetConnectedEthernetDeviceString(bool slice)
        {
            List<string> ret = new List<string>();
            lock (_ConnectedDASLock)
            {
                // An empty connected list returns an empty result, even when slice is true.
                if (_connectedTDAS == null || _connectedTDAS.Count < 1)
                {
                    return ret;
                }
                if (slice)
                {
                    ret.AddRange(_connectedTDAS);
                }
            }
            return ret;
        }

        private List<string> GetActiveConnectedEthernetDeviceStrings(bool slice)
        {
            List<string> ret = new List<string>();
            lock (_ConnectedDASLock)
            {
                if (_connectedTDAS == null || _connectedTDAS.Count < 1)
                {
                    return ret;
                }
            }
            foreach (ConnectedDevice device in ConnectedDevicesSnapshot())
            {
                if (slice)
                {
                    ret.Add(device.dev.ConnectString);
                }
            }
            return ret;
        }

        private List<string> GetConnectedDeviceStrings()
        {
            return GetConnectedEthernetDeviceString(true);
        }

        private List<string> GetAllActiveDeviceStrings()
        {
            return GetActiveConnectedEthernetDeviceStrings(true);
        }

        private ICommunication GetICommunication()
        {
            return tdasSetup.GetICommunication();
        }

        private IConnectedDevice GetIConnectedDevice(ICommunication com)
        {
            return tdasSetup.GetIConnectedDevice(com);
        }

        private void UpdateConnectedTDAS()
        {
            ConnectNewDevices(GetConnectedDeviceStrings,
                GetAllActiveDeviceStrings,
                GetICommunication,
                GetIConnectedDevice,
                tdasSetup.GetDASType(),
                tdasSetup,
                ConnectEthernetTDASTimeout);
        }

        protected override void UpdateConnectedDevices()
        {
            UpdateConnectedTDAS();
        }

        private bool IsCorrectType(ConnectedDevice dev)
        {
            return tdasSetup.IsCorrectType(dev);
        }

        private ICommunication ConnectedDevice2Communication(ConnectedDevice dev)
        {
            return tdasSetup.GetICommunication(dev);
        }

        private void UpdateDisconnectedTDAS()
        {
            DisconnectRemovedDevices(GetConnectedDeviceStrings,
                IsCorrectType,
                ConnectedDevice2Communication,
                tdasSetup.GetDASType(),
                ConnectEthernetTDASTimeout);
        }

        protected override void UpdateDisconnectedDevices()
        {
            UpdateDisconnectedTDAS();
        }

        /// <summary>
        /// The disconnect is only queued, and the lists are cleared right away. So when the queued
        /// update runs, it sees no connected endpoints and removes every device.
        /// </summary>
        private void RemoveAll()
        {
            SerialUpdateActionQueue.EnqueueDisconnect();
            lock (_ConnectedDASLock)
            {
                _connectedTDAS.Clear();
                _ActiveDAS.Clear();
            }
        }

        public override void UpdateDeviceSetups()
        {
            tdasSetup.SetHandler(this);
        }
        #endregion

        #region TDAS Device Listing
        private TDASSocket[] _sockets;

        /// <summary>
        /// This volatile variable is used to control whether the TDASListener thread stays alive or not
        /// </summary>
        private volatile bool _bKeepGoing;

        /// <summary>
        /// Probes one endpoint. A connect that succeeds is closed at once and only reported as
        /// "connected", so no open session is kept here.
        /// </summary>
        internal class TDASSocket : IDisposable
        {
            private volatile bool _haveConnected;
            private volatile bool _connectStarted;
            private volatile bool _disposed;

            private readonly SocketConnected _sockConnect;
            private readonly SocketDisconnected _sockDisconnect;
            private readonly string _hostName;
            private readonly int _port = TDAS_PORT;

            private const int TDAS_PORT = 8000;

			private Socket _socket;

            public string HostName { get { return _hostName; } }

            public int Port { get { return _port; } }

            public string ConnectString
            {
                get { return string.Format("{0}:{1}", _hostName, _port); }
            }

            public void SetDisconnected()
            {
                _haveConnected = false;
            }

            /// <summary>
            /// Success closes the probe socket and sets it to null, so the next Connect builds a
            /// new socket. _connectStarted is cleared only after the connect callback has run,
            /// which keeps CheckConnection2 from starting an overlapping attempt.
            /// </summary>
            private void OnConnect(IAsyncResult ar)
            {
                try
                {
                    _socket.EndConnect(ar);
                    _socket.Shutdown(SocketShutdown.Both);
                    _socket.Disconnect(false);
                    _socket.Close();
					_socket = null;
					_haveConnected = true;
                    _sockConnect(this);
                    _connectStarted = false;
                }
                catch (SocketException)
                {
                    // On failure it reports a disconnect and retries after 100 ms. While the host
                    // stays unreachable this loop keeps going, and _connectStarted stays true,
                    // until the probe is disposed.
                    Thread.Sleep(100);
                    if (_disposed)
                    {
                        return;
                    }
                    _sockDisconnect(this);
                    Connect();
                }
                catch (ObjectDisposedException)
                {
                    // Disposed while connecting: the probe ends here.
                }
            }

            private void CreateSocket()
            {
                _socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.IP);
                _socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.NoDelay, true);
                _socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);

				uint dummy = 0;//dummy variable
				// Fills a Windows tcp_keepalive struct: three 4-byte unsigned ints at offsets 0, 4
				// and 8. Here keepalive is on, the first probe goes out after 10000 ms idle, and
				// retries follow every 2000 ms.
				byte[] inOptionValues = new byte[Marshal.SizeOf(dummy) * 3];//allocate a byte array for the struct data
				int iKeepAlive = 1;
				int iKeepAliveTime = 10000;
				int iKeepAliveInterval = 2000;

				//
				// tcp_keepalive structure is defined as
				// struct tcp_keepalive
				// {
				//     unsigned integer onoff;
				//     unsigned integer keepalivetime;
				//     unsigned integer keepaliveinterval;
				// };
				//

				// Pack the byte array:
				// Integer onoff is 4 bytes turn keepalive on or off
				// Integer keepalivetime is 4 bytes unit is millisecond, interval to timeout since no activity
				// Integer keepaliveinterval is 4 bytes unit is millisecond, interval to wait if no response
				// Notice bit offsets 0, 4, and 8
				System.BitConverter.GetBytes((uint)((iKeepAlive == 0) ? 0 : 1)).CopyTo(inOptionValues, 0);
				System.BitConverter.GetBytes((uint)iKeepAliveTime).CopyTo(inOptionValues, Marshal.SizeOf(dummy));
				System.BitConverter.GetBytes((uint)iKeepAliveInterval).CopyTo(inOptionValues, Marshal.SizeOf(dummy) * 2);
				//
				// Set TCP keep alive option. This option is available starting Windows2000.
				// Here inValue is the byte array pack in desired value, outValue is null.
				//
				_socket.IOControl(IOControlCode.KeepAliveValues, inOptionValues, null);
			}

            private void Connect()
            {
                _connectStarted = true;
                if (_socket == null)
                {
                    CreateSocket();
                }
                _socket.BeginConnect(_hostName, _port, OnConnect, null);
            }

            public TDASSocket(string hostName, SocketConnected sockConnect, SocketDisconnected sockDisconnect)
            {
                // "host:8100" gives host "host" and port 8100. If the part after ':' does not
                // parse, TryParse leaves the port at 0.
                string[] parts = hostName.Split(new char[] { ':' });
                if (parts.Length > 1)
                {
                    int.TryParse(parts[1], out _port);
                    _hostName = parts[0];
                }
                else
                {
                    _hostName = hostName;
                }

                _sockConnect = sockConnect;
                _sockDisconnect = sockDisconnect;
                // The first connect starts in the constructor, so every socket begins probing as
                // soon as it is created.
                Connect();
            }

            /// <summary>
            /// Used by the listener loop. It does nothing while an attempt is in flight, the socket
            /// is connected, or the host has already been reported as connected. Only after
            /// SetDisconnected does it dial again.
            /// </summary>
            public void CheckConnection2()
            {
                if (_connectStarted)
                    return;
                if (_socket != null && _socket.Connected)
                    return;
                if (!_haveConnected)
                    Connect();
            }

            public void CheckConnection()
            {
                if (!_haveConnected)
                {
                    return;
                }
                _haveConnected = false;
                if (!_connectStarted)
                {
                    _connectStarted = true;
                    Connect();
                }
            }

            public void Dispose()
            {
                _disposed = true;
                try
                {
                    // Probe sockets are set to null after a successful connect. The empty catch
                    // absorbs the exception this throws.
                    _socket.Disconnect(false);
                    _socket.Close();
                }
                catch (Exception) { }
			}
		}
		#endregion
	}
}
