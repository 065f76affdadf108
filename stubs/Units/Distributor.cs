// STAND-IN for a real SLICE distributor: announces its host's stand-in units to clients on port 8200 and sends heartbeats.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace RALMEDEX.StandIns
{
    public sealed class Distributor
    {
        public const int Port = 8200;
        private readonly DistributorSpec _spec;
        private readonly List<Unit> _units;
        private readonly Listener _listener;
        private readonly Dictionary<Peer, Timer> _clients = new Dictionary<Peer, Timer>();
        private readonly List<Peer> _silenced = new List<Peer>();

        public Distributor(DistributorSpec spec, IEnumerable<Unit> units)
        {
            _spec = spec;
            _units = units.Where(u => u.Spec.IsAnnounceable && u.Spec.Host == spec.Host).ToList();
            _listener = new Listener(spec.Host, Port, Serve);
        }

        public string Host => _spec.Host;
        public bool Listening => _listener.Listening;

        public int ClientCount
        {
            get { lock (_clients) return _clients.Count; }
        }

        public void Start() => _listener.Start();

        /// <summary>
        /// Stops listening. silent=true is a lost distributor: its clients hear nothing more, as when
        /// the network is cut; otherwise they see an orderly close.
        /// </summary>
        public void Stop(bool silent)
        {
            _listener.Stop();
            KeyValuePair<Peer, Timer>[] clients;
            lock (_clients)
            {
                clients = _clients.ToArray();
                _clients.Clear();
                _silenced.AddRange(clients.Select(client => client.Key));
            }
            foreach (var client in clients)
            {
                client.Value.Dispose();
            }
            if (!silent)
            {
                _silenced.ForEach(peer => peer.Close());
                _silenced.Clear();
            }
        }

        /// <summary>Sends one line to every current client; returns how many got it.</summary>
        public int Broadcast(string line)
        {
            lock (_clients) return _clients.Keys.ToList().Count(peer => peer.Send(line));
        }

        /// <summary>Marks the unit announced or not and tells the clients (hello / goodbye).</summary>
        public int Announce(Unit unit, bool announced)
        {
            lock (_clients)
            {
                unit.Announced = announced;
                return Broadcast((announced ? "hello " : "goodbye ") + unit.Kind + " " + unit.Where);
            }
        }

        private void Serve(Peer peer)
        {
            string me = "distributor " + Host + ": client " + peer.Name;
            Console.WriteLine(me + " connected");
            lock (_clients)
            {
                foreach (Unit unit in _units.Where(u => u.Announced))
                {
                    peer.Send("hello " + unit.Kind + " " + unit.Where);
                }
                _clients[peer] = new Timer(_ => peer.Send("heartbeat"), null, _spec.HeartbeatMs, _spec.HeartbeatMs);
            }
            peer.ReadLines(line =>
            {
                if (line.Trim() != "<5,3,2>") return; // ACK / NAK need no answer
                lock (_clients) if (!_clients.ContainsKey(peer)) return; // silenced
                string answer = _spec.KeepAlive ? "<5,3,2>" : "heartbeat";
                peer.Send(answer);
                Console.WriteLine(me + " sent <5,3,2>, answered " + answer);
            });
            lock (_clients)
            {
                if (_clients.TryGetValue(peer, out Timer timer))
                {
                    timer.Dispose();
                    _clients.Remove(peer);
                }
            }
            peer.Close();
            Console.WriteLine(me + " disconnected");
        }

        public override string ToString()
        {
            return "distributor " + Host + ":" + Port + (Listening ? " listening" : " stopped") + ", keepalive="
                + (_spec.KeepAlive ? "yes" : "no") + ", heartbeat=" + _spec.HeartbeatMs + " ms, " + ClientCount + " client(s)";
        }
    }
}
