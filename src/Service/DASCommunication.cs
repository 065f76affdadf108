/*
 * Manages one unit link over the connection type T. Connect and Disconnect run Open or Close, on a
 * background thread or inline, and report the outcome through the callback. Open starts a reader
 * thread that queues every reply line and then reads the display order through Exchange. Exchange
 * holds one lock to write a request and take the next queued line. That same lock guards the link
 * fields, so a closed or dropped link and a waiting request see one consistent state.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using RALMEDEX.DASLib.Communication;
using RALMEDEX.DASLib.Communication.ProtocolLimited;
using RALMEDEX.DASLib.Configuration;
using RALMEDEX.DASLib.Connection;
using RALMEDEX.DASLib.Exceptions;
using RALMEDEX.Utilities.Logging;

namespace RALMEDEX.DASLib.Service
{
    /// <summary>
    /// Serial number, configuration and module information of a unit.
    /// </summary>
    public interface IDASCommunication
    {
        string SerialNumber { get; set; }
        DASConfiguration ConfigData { get; }
        InfoResult DASInfo { get; set; }

        /// <summary>
        /// Reads the date the unit was first used, and sets it to today when it was never set.
        /// </summary>
        DateTime ReadFirstUseDate();
    }

    public interface IInformation
    {
        InfoResult DASInfo { set; }
    }

    public class BusyException : Exception
    {
        public BusyException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// The common base of the communication classes: the link to one unit over the connection T.
    /// A reader thread collects the unit's reply lines, so a link the unit drops is noticed at
    /// once and reported through OnDisconnected.
    /// </summary>
    public abstract class DASCommunication<T> : ICommunication, IDASCommunication, IInformation, IDisposable
        where T : DASConnection, new()
    {
        /// <summary>
        /// Used when a command passes a timeout of 0 or less.
        /// </summary>
        private const int DefaultTimeout = 5000;
        /// <summary>
        /// The first-use date is stored on the unit as a day count from here.
        /// </summary>
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1);

        private readonly T _connection = new T();
        /// <summary>
        /// Guards the stream, writer, queue and link flag, and serializes Exchange, so a request's
        /// reply is taken before the next request is written.
        /// </summary>
        private readonly object _exchangeLock = new object();
        private Stream _stream;
        private StreamWriter _writer;
        /// <summary>
        /// A new queue per Open, so a reader thread of an earlier link completes only its own
        /// queue.
        /// </summary>
        private BlockingCollection<string> _replies;
        /// <summary>
        /// Volatile because Connected reads it without the lock.
        /// </summary>
        private volatile bool _linkUp;
        private ICommunication_DASInfo _communicationInfo;

        /// <summary>
        /// Raised once when the unit drops the link; the sender is this object.
        /// </summary>
        public event EventHandler OnDisconnected;

        public string ConnectString { get; private set; }
        public bool Connected { get { return _linkUp; } }
        public int ProtocolVersion { get; set; }
        public string FirmwareVersion { get; set; }
        public string SerialNumber { get; set; }
        public DASConfiguration ConfigData { get; private set; }
        public InfoResult DASInfo { get; set; }

        ICommunication_DASInfo ICommunication.DASInfo
        {
            get { return _communicationInfo; }
            set { _communicationInfo = value; }
        }

        public bool IsCommandSupported(Commands command)
        {
            // With ProtocolVersion 2, QuerySystemAttribute (2) is supported and
            // QueryHardwareConfiguration (3) is not; an unset version of 0 supports none.
            return ProtocolVersion >= (int)command;
        }

        public int CompareTo(ICommunication other)
        {
            // Orders by connect string, ordinal; a null other yields a null string, which
            // CompareOrdinal places before any string.
            return string.CompareOrdinal(ConnectString, other?.ConnectString);
        }

        public void Connect(string connectString, CommunicationCallback callback, object userState, int timeout)
        {
            ConnectString = connectString;
            // Connecting always runs in the background; ConnectString is set first so a failure
            // log can name the target.
            Run(() => Open(timeout), callback, userState, false);
        }

        public void Disconnect(bool synchronous, CommunicationCallback callback, object userState, int timeout)
        {
            // Close cannot fail in a way that changes the result, so the callback normally gets
            // DASIF_OK.
            Run(Close, callback, userState, synchronous);
        }

        public void Dispose()
        {
            Close();
        }

        /// <summary>
        /// Any exception from the action becomes a FaultConnect report instead of reaching the
        /// caller; the callback runs in both cases, and its bool return is ignored.
        /// </summary>
        private void Run(Action action, CommunicationCallback callback, object userState, bool synchronous)
        {
            ThreadStart work = () =>
            {
                CommunicationResult result = CommunicationResult.DASIF_OK;
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    APILogger.Log("Link to", ConnectString, "failed:", ex.Message);
                    result = CommunicationResult.FaultConnect;
                }
                callback?.Invoke(new Report(result, userState));
            };
            if (synchronous)
            {
                work();
            }
            else
            {
                // A background thread, so a connect still waiting does not keep the process alive.
                new Thread(work) { IsBackground = true }.Start();
            }
        }

        private void Open(int timeout)
        {
            // Opened before taking the lock, so a slow connect blocks no Exchange; until _linkUp
            // is set, an Exchange call throws instead.
            Stream stream = _connection.Open(ConnectString, timeout);
            var replies = new BlockingCollection<string>();
            lock (_exchangeLock)
            {
                _stream = stream;
                // AutoFlush sends each request at once, and the "\n" line end matches the lines
                // the reader splits on.
                _writer = new StreamWriter(stream) { AutoFlush = true, NewLine = "\n" };
                _replies = replies;
                _linkUp = true;
            }
            var reader = new StreamReader(stream);
            // The reader has to run before ReadConfiguration, because Exchange waits for the lines
            // it queues; without it, the first query times out.
            new Thread(() => ReadReplies(stream, reader, replies)) { IsBackground = true }.Start();
            // A timeout or I/O error in this query makes Run report FaultConnect even though the
            // link is already up.
            ConfigData = ReadConfiguration();
        }

        private void ReadReplies(Stream stream, StreamReader reader, BlockingCollection<string> replies)
        {
            try
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    replies.Add(line);
                }
            }
            catch (Exception)
            {
                // the link is gone either way
            }
            // Completing the queue wakes a waiting Exchange at once, so it reports a lost link
            // instead of waiting out its timeout.
            replies.CompleteAdding();
            bool dropped;
            lock (_exchangeLock)
            {
                // Only the current link counts, and only when it was not closed from this side.
                dropped = _linkUp && ReferenceEquals(stream, _stream);
                if (dropped)
                {
                    _linkUp = false;
                }
            }
            if (dropped)
            {
                // The stream is closed here because Close was never called for this link.
                stream.Close();
                OnDisconnected?.Invoke(this, EventArgs.Empty);
            }
        }

        private void Close()
        {
            Stream stream;
            lock (_exchangeLock)
            {
                // Clearing the flag before the stream closes lets the reader see a link closed
                // from this side and skip OnDisconnected.
                _linkUp = false;
                stream = _stream;
                _stream = null;
            }
            // Closing the stream ends the reader's ReadLine; a second Close finds null and does
            // nothing.
            stream?.Close();
        }

        public string[] Exchange(string request, int timeout)
        {
            lock (_exchangeLock)
            {
                if (!_linkUp)
                {
                    throw new IOException("No link to " + ConnectString);
                }
                // A reply that came after its request timed out must not answer this one.
                while (_replies.TryTake(out _))
                {
                }
                _writer.WriteLine(request);
                // "OK 3" returns ["3"]; "NAK BadArg" throws a CommandRefusedException ending in ":
                // BadArg".
                if (!_replies.TryTake(out string reply, timeout > 0 ? timeout : DefaultTimeout))
                {
                    // A completed queue means the reader has stopped, so the link is reported lost
                    // instead of timed out.
                    throw _replies.IsAddingCompleted ? (Exception)new IOException("Link to " + ConnectString + " lost")
                        : new TimeoutException(request + " got no answer from " + ConnectString);
                }
                string[] tokens = reply.Split(' ');
                if (tokens[0] != "OK")
                {
                    throw new CommandRefusedException(request.Split(' ')[0] + " refused by " + ConnectString + ": " + string.Join(" ", tokens.Skip(1)));
                }
                return tokens.Skip(1).ToArray();
            }
        }

        private DASConfiguration ReadConfiguration()
        {
            try
            {
                // If the unit refuses QueryDisplayOrder, ConfigData stays null.
                return new DASConfiguration(int.Parse(Exchange("QueryDisplayOrder", 0)[0]));
            }
            catch (CommandRefusedException)
            {
                return null;
            }
        }

        public DateTime ReadFirstUseDate()
        {
            int days = int.Parse(Exchange("QueryFirstUseDate", 0)[0]);
            if (days == 0)
            {
                // Today as whole days since the epoch: if today is 19000 days on, the unit is sent
                // "SetFirstUseDate 19000" and the method returns the epoch plus 19000 days.
                days = (int)(DateTime.Today - Epoch).TotalDays;
                Exchange("SetFirstUseDate " + days, 0);
            }
            return Epoch.AddDays(days);
        }

        /// <summary>
        /// Carries the result and the caller's state back to the callback unchanged.
        /// </summary>
        private class Report : ICommunicationReport
        {
            public Report(CommunicationResult result, object userState)
            {
                Result = result;
                UserState = userState;
            }

            public object UserState { get; private set; }
            public CommunicationResult Result { get; private set; }
        }
    }
}
