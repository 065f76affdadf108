/*
 * Opens and runs a line-based TCP text link to a distributor host on port 8200. The constructor
 * blocks until the socket connects or the kill event is set. It retries every 2 s, and while
 * slicedbCanConnect is false it only waits. Once connected it wraps the socket in a reader and a
 * writer with 9 s timeouts. The caller then checks IsConnected and uses ReadLine, SendAck, SendNak
 * and KeepAliveEnabled, and each line is logged with its direction to a per-host file.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using RALMEDEX.Utilities.Logging;

namespace RALMEDEX.DASLib.DASFactory
{
    public class DistributorSocket : IDisposable 
    {
        private const int SLICE_DB_PORT = 8200;
        private const int MAX_LOG_SIZE_BYTES = 1024000;
        /// <summary>
        /// ReadLine gives up after this many IOExceptions in a row; with the 9 s read timeout that
        /// is about 18 s of silence.
        /// </summary>
        private const int MAX_CONSECUTIVE_READ_ERRORS = 2;

        private Socket _sock;
        private readonly StreamReader _reader;
        private readonly StreamWriter _writer;
        private readonly TextLogger _logger;

        /// <summary>
        /// Static and volatile, so one value is seen by every instance and thread; the
        /// constructor's wait loops return as soon as it is true.
        /// </summary>
        private static volatile bool _bShutDownByNow; 

        /// <summary>
        /// Set once the distributor answers the keep-alive query with a heartbeat reply; from then
        /// on KeepAliveEnabled returns false without sending anything.
        /// </summary>
        private bool _notKeepAliveCapable;

        /// <summary>
        /// Passed to the TextLogger as its error callback; it swallows any failure of its own so a
        /// logging error never reaches the caller.
        /// </summary>
        private static void WriteCycleExceptionHandler(Exception ex)
        {
            try
            {
                APILogger.Log("exception writing to Hearbeat log", ex);
            }
            catch (Exception){}
        }

        /// <summary>
        /// Does nothing when the logger could not be created. Each line gets a local timestamp with
        /// milliseconds padded to four digits, so 45 ms prints as 0045, then &lt;- for incoming or
        /// -&gt; for outgoing text. Logging errors are ignored.
        /// </summary>
        private void Log(string message, bool incoming)
        {
            if (_logger == null)
            {
                return;
            }
            try
            {
                _logger.LogMessage(string.Format("{0:0000}-{1:00}-{2:00} {3:00}:{4:00}:{5:00}.{6:0000} {7} {8}\r\n",
                                 DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day,
                                 DateTime.Now.Hour, DateTime.Now.Minute, DateTime.Now.Second, DateTime.Now.Millisecond,
                                 incoming ? "<-" : "->", message));
            }
            catch (Exception){}
        }

        public bool IsConnected()
        {
            return _sock != null && _sock.Connected;
        }

        /// <summary>
        /// Closes the socket but keeps the reference, so IsConnected then reports false; failures
        /// are logged rather than thrown.
        /// </summary>
        public void Disconnect()
        {
            try
            {
                if (_sock == null)
                {
                    return;
                }
                _sock.Disconnect(false);
                _sock.Close();
            }

            catch (Exception e)
            {
                APILogger.Log(e);
            }
        }

        /// <summary>
        /// Blank lines are skipped. A successful read resets the error count, so only 2
        /// IOExceptions in a row, the end of the stream, or stopFlag end the read with false.
        /// </summary>
        public bool ReadLine(ref string target, ref bool stopFlag)
        {
            int errors = 0;
            string sLine;
            do
            {
                try
                {
                    sLine = _reader.ReadLine();
                    if (sLine == null)
                    {
                        // The distributor closed the link.
                        return false;
                    }
                    else
                    {
                        Log(sLine, true);
                    }
                    errors = 0;
                }
                catch (IOException)
                {
                    errors++;
                    sLine = string.Empty;
                }
            }
            while (!stopFlag && string.IsNullOrEmpty(sLine) && (errors < MAX_CONSECUTIVE_READ_ERRORS));

            // stopFlag is tested again here, so a line read in the same pass that stopFlag was set
            // is dropped and target is left unchanged.
            if (stopFlag || (errors >= MAX_CONSECUTIVE_READ_ERRORS))
            {
                return false;
            }
            target = sLine;
            return true;
        }

        /// <summary>
        /// Flushes explicitly; SendNak relies on the writer's AutoFlush instead.
        /// </summary>
        public void SendAck()
        {
            Log("ACK", false);
            _writer.WriteLine("ACK");
            _writer.Flush();
        }

        /// <summary>
        /// Sends the query line and waits for the first non-blank reply. A reply containing
        /// heartbeat gets a NAK and marks the link as not keep-alive capable; any other reply gets
        /// an ACK and a result of true.
        /// </summary>
        public bool KeepAliveEnabled()
        {
            if (_notKeepAliveCapable)
            {
                return false;
            }

            Log("<5,3,2>", false);
            _writer.WriteLine("<5,3,2>");
            string answer = "";
            while (string.IsNullOrWhiteSpace(answer))
            {
                // Uses the 9 s read timeout. At the end of the stream the answer is not cached,
                // and the next ReadLine reports the closed link.
                answer = _reader.ReadLine();
                if (answer == null)
                {
                    return false;
                }
            }
            Log(answer, true);
            if (answer.Contains("heartbeat"))
            {
                SendNak();
                _notKeepAliveCapable = true;
                return false;
            }
            
            SendAck();
            return true;
        }

        public void SendNak()
        {
            Log("NAK", false);
            _writer.WriteLine("NAK");
        }

        public DistributorSocket(string hostName, string hostIPAddress, ref bool slicedbCanConnect, ref ManualResetEvent slicedbCanConnectEvent, string logFolder, ManualResetEvent whKillMe)
        {

            // A failed logger setup is only logged; _logger stays null and Log then writes
            // nothing.
            try
            {
                // ':' in the host name is replaced so the file name is valid; the folder is kept
                // as given.
                _logger = new TextLogger(string.Format("{1}\\{0}.log", hostName.Replace(":", "_"), logFolder), WriteCycleExceptionHandler, MAX_LOG_SIZE_BYTES);
            }
            catch (Exception e)
            {
                APILogger.Log("exception setting up heartbeat logger", e);
            }
            _sock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.IP);
			_sock.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.NoDelay, true);
			_sock.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
			uint dummy = 0;//dummy variable
			// Builds the tcp_keepalive structure as three 4-byte unsigned values at offsets 0, 4
			// and 8: the on/off flag, the 5000 ms idle time and the 1000 ms interval. The flag is
			// 0 here because bTurnKeepAliveOn is false.
			byte[] inOptionValues = new byte[Marshal.SizeOf(dummy) * 3];//allocate a byte array for the struct data
			bool bTurnKeepAliveOn = false;
			int iKeepAlive = bTurnKeepAliveOn ? 1 : 0;
			int iKeepAliveTime = 5000;
			int iKeepAliveInterval = 1000;
			System.BitConverter.GetBytes((uint)iKeepAlive).CopyTo(inOptionValues, 0);
			System.BitConverter.GetBytes((uint)iKeepAliveTime).CopyTo(inOptionValues, Marshal.SizeOf(dummy));
			System.BitConverter.GetBytes((uint)iKeepAliveInterval).CopyTo(inOptionValues, Marshal.SizeOf(dummy) * 2);
			_sock.IOControl(IOControlCode.KeepAliveValues, inOptionValues, null);
            
			// Binding to port 0 on the given local address lets the system pick the port while
			// fixing the outgoing interface. An unparsable address throws from the constructor
			// here, outside the retry loop.
			if (!String.IsNullOrEmpty(hostIPAddress))
			{
				_sock.Bind(new IPEndPoint(IPAddress.Parse(hostIPAddress), 0));
			}

            do
            {
                try
                {
                    // slicedbCanConnect is a ref parameter, so each pass re-reads the caller's
                    // variable. While it is false the loop drops any live connection, waits up to
                    // 1 s on the event, resets the event and checks both shutdown signals.
                    while (!slicedbCanConnect)
                    {

						if (whKillMe.WaitOne(10, false))
						{
							return;
						}
						if (_sock.Connected)
						{
							_sock.Disconnect(false);
							_sock.Close();
						}
						slicedbCanConnectEvent.WaitOne(1000, false);
						slicedbCanConnectEvent.Reset();
						if (_bShutDownByNow)
						{
							return;
						}
                    }

					if (whKillMe.WaitOne(10, false))
					{
						return;
					}
					if (_bShutDownByNow)
					{
						return;
					}
					// Waits at most 2 s for the connect. On success, continue jumps to the loop
					// condition, which then ends the loop.
					_sock.BeginConnect(hostName, SLICE_DB_PORT, null, null).AsyncWaitHandle.WaitOne(2000, true);

                    if (_sock.Connected) continue;
                    // A failed attempt closes the socket and builds a fresh one, because a closed
                    // socket cannot connect again. The new socket uses a 2000 ms keep-alive
                    // interval, keeps the on/off flag at 0, and is bound again.
                    _sock.Close();

                    _sock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.IP);
                    _sock.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);

                    dummy = 0;//dummy variable
                    inOptionValues = new byte[Marshal.SizeOf(dummy) * 3];//allocate a byte array for the struct data
                    iKeepAliveTime = 5000;
                    iKeepAliveInterval = 2000;
                    BitConverter.GetBytes((uint)iKeepAlive).CopyTo(inOptionValues, 0);
                    BitConverter.GetBytes((uint)iKeepAliveTime).CopyTo(inOptionValues, Marshal.SizeOf(dummy));
                    BitConverter.GetBytes((uint)iKeepAliveInterval).CopyTo(inOptionValues, Marshal.SizeOf(dummy) * 2);
                    _sock.IOControl(IOControlCode.KeepAliveValues, inOptionValues, null);
                    _sock.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.NoDelay, true);
					if (!String.IsNullOrEmpty(hostIPAddress))
					{
						_sock.Bind(new IPEndPoint(IPAddress.Parse(hostIPAddress), 0));
					}
                }
                catch (Exception e)
                {
                    // A thread abort ends construction with no connection and no log entry.
                    if (e is ThreadAbortException)
                    {
                        return;
                    }
                    // A connect that throws at once (a host that does not resolve, a failed bind)
                    // is logged and retried after the same 2 s as a connect that times out.
                    APILogger.Log("connecting to distributor", hostName, "failed:", e.Message);
                    whKillMe.WaitOne(2000, false);
                }
            } while (!_sock.Connected && !whKillMe.WaitOne(10, false));
            // Without a connection the reader and writer stay null, so callers must check
            // IsConnected before reading or writing.
            if (!_sock.Connected)
            {
                return;
            }
            _sock.ReceiveBufferSize = 1024;
            // The reader and the writer each get their own NetworkStream over the one socket. The
            // 9 s timeouts make a stalled read throw IOException, which ReadLine counts as an
            // error.
            _reader = new StreamReader(new NetworkStream(_sock));
            _writer = new StreamWriter(new NetworkStream(_sock)) {AutoFlush = true};
            _writer.BaseStream.WriteTimeout = 9000;
            _reader.BaseStream.ReadTimeout = 9000;
            
        }

        /// <summary>
        /// A second call returns at once because the socket field is cleared; every exception is
        /// swallowed.
        /// </summary>
        public void Dispose()
        {
            try
            {
                if (_sock == null) return;
                if (_sock.Connected) _sock.Disconnect(false);
                _sock.Close();
                _sock = null;
                _reader?.Dispose();
                _writer?.Dispose();
            }
            catch (Exception)
            {
            }
        }
    }

}
