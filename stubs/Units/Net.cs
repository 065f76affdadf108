// STAND-IN for real recorder hardware: the loopback TCP plumbing (a listener and a line connection) shared by units and distributors.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace RALMEDEX.StandIns
{
    /// <summary>Listens on host:port and hands every accepted client to its own background thread.</summary>
    public sealed class Listener
    {
        private readonly string _host;
        private readonly Action<Peer> _serve;
        private TcpListener _listener;

        public Listener(string host, int port, Action<Peer> serve)
        {
            _host = host;
            Port = port;
            _serve = serve;
        }

        /// <summary>The port; after the first start of a port-0 listener, the port it got.</summary>
        public int Port { get; private set; }
        public bool Listening => _listener != null;

        public void Start()
        {
            if (_listener != null) return;
            var listener = new TcpListener(IPAddress.Parse(_host), Port);
            listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            _listener = listener;
            new Thread(() => AcceptLoop(listener)) { IsBackground = true, Name = "accept " + _host + ":" + Port }.Start();
        }

        public void Stop()
        {
            TcpListener listener = _listener;
            _listener = null;
            listener?.Stop();
        }

        private void AcceptLoop(TcpListener listener)
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = listener.AcceptTcpClient();
                }
                catch (Exception e) when (e is SocketException || e is ObjectDisposedException || e is InvalidOperationException)
                {
                    return; // stopped
                }
                if (_listener != listener)
                {
                    client.Close();
                    return;
                }
                var peer = new Peer(client);
                new Thread(() => _serve(peer)) { IsBackground = true, Name = "serve " + peer.Name }.Start();
            }
        }
    }

    /// <summary>One accepted connection carrying "\n"-terminated lines; every write goes under one lock.</summary>
    public sealed class Peer
    {
        private readonly TcpClient _client;
        private readonly NetworkStream _stream;
        private readonly object _writeLock = new object();
        private int _closed;

        public Peer(TcpClient client)
        {
            _client = client;
            _client.NoDelay = true;
            _stream = client.GetStream();
            Name = client.Client.RemoteEndPoint.ToString();
        }

        public string Name { get; }

        /// <summary>Reads lines ("\n" or "\r\n") until the other side closes or this peer is closed; calls onLine for each.</summary>
        public void ReadLines(Action<string> onLine)
        {
            try
            {
                var reader = new StreamReader(_stream, new UTF8Encoding(false));
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    onLine(line);
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is SocketException || e is InvalidOperationException)
            {
                // closed underneath
            }
        }

        /// <summary>Sends one line; false when the connection is gone.</summary>
        public bool Send(string line)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(line + "\n");
            lock (_writeLock)
            {
                try
                {
                    _stream.Write(bytes, 0, bytes.Length);
                    return true;
                }
                catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is SocketException)
                {
                    return false;
                }
            }
        }

        /// <summary>Closes the connection (an orderly close).</summary>
        public void Close()
        {
            if (Interlocked.Exchange(ref _closed, 1) == 1) return;
            lock (_writeLock)
            {
                try
                {
                    _client.Client.Shutdown(SocketShutdown.Both);
                }
                catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
                {
                    // already gone
                }
                _client.Close();
            }
        }
    }
}
