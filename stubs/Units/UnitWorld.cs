// STAND-IN for a lab full of recorder hardware: starts the described units and distributors and runs the typed commands.
using System;
using System.Collections.Generic;
using System.Linq;

namespace RALMEDEX.StandIns
{
    public sealed class UnitWorld : IDisposable
    {
        private readonly List<Unit> _units;
        private readonly List<Distributor> _distributors;
        private readonly object _commandLock = new object();
        private bool _disposed;

        private UnitWorld(Description description)
        {
            _units = description.Units.Select(spec => new Unit(spec)).ToList();
            _distributors = description.Distributors.Select(spec => new Distributor(spec, _units)).ToList();
        }

        /// <summary>Parses the description, starts the distributors and units and plugs the USB units that start plugged.</summary>
        public static UnitWorld Start(string descriptionText)
        {
            var world = new UnitWorld(Description.Parse(descriptionText));
            try
            {
                foreach (Unit unit in world._units)
                {
                    unit.Up();
                    if (unit.Spec.IsUsb && unit.Spec.Plugged) unit.Plug();
                }
                foreach (Distributor distributor in world._distributors) distributor.Start();
            }
            catch
            {
                world.Dispose();
                throw;
            }
            return world;
        }

        /// <summary>What the world serves, one line per distributor and unit.</summary>
        public string Summary()
        {
            return string.Join(Environment.NewLine, _distributors.Select(d => d.ToString()).Concat(_units.Select(u => u.ToString())));
        }

        /// <summary>Runs one typed command and returns what it printed (also written to the console).</summary>
        public string Execute(string command)
        {
            string output;
            lock (_commandLock)
            {
                try
                {
                    output = Run(command.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries), command.Trim());
                }
                catch (Exception e)
                {
                    output = "failed: " + command.Trim() + ": " + e.Message;
                }
            }
            Console.WriteLine(output);
            return output;
        }

        private string Run(string[] w, string line)
        {
            string verb = w.Length > 0 ? w[0] : "";
            if (verb == "list" && w.Length == 1) return string.Join(Environment.NewLine, _units.Select(u => u.ToString()));
            if (verb == "send" && w.Length >= 3)
            {
                string text = line.Substring(line.IndexOf(w[1], 4, StringComparison.Ordinal) + w[1].Length).Trim();
                Distributor distributor = DistributorAt(w[1]);
                return "sent '" + text + "' to " + distributor.Broadcast(text) + " client(s) of distributor " + distributor.Host;
            }
            if (verb == "distributor" && w.Length == 3 && (w[1] == "stop" || w[1] == "start"))
            {
                Distributor distributor = DistributorAt(w[2]);
                if (w[1] == "start")
                {
                    distributor.Start();
                    return "distributor " + distributor.Host + " listening again";
                }
                int clients = distributor.ClientCount;
                distributor.Stop(silent: true);
                return "distributor " + distributor.Host + " stopped, silent to " + clients + " client(s)";
            }
            if (w.Length != 2) return "unknown command: " + line;

            Unit unit = _units.FirstOrDefault(u => u.Serial == w[1]);
            if (unit == null && new[] { "announce", "withdraw", "plug", "unplug", "drop", "down", "up" }.Contains(verb))
                return "no unit with serial " + w[1];
            switch (verb)
            {
                case "announce":
                case "withdraw":
                    if (!unit.Spec.IsAnnounceable) return unit.Serial + " (" + unit.Kind + ") is never announced";
                    bool announce = verb == "announce";
                    Distributor distributor = _distributors.FirstOrDefault(d => d.Host == unit.Spec.Host);
                    int told = 0;
                    if (distributor != null) told = distributor.Announce(unit, announce);
                    else unit.Announced = announce;
                    return (announce ? "announced " : "withdrew ") + unit.Serial + " " + unit.Kind + " " + unit.Where
                        + ", told " + told + " client(s)";
                case "plug":
                case "unplug":
                    if (!unit.Spec.IsUsb) return unit.Serial + " is not a USB unit";
                    if (verb == "plug") unit.Plug();
                    else unit.Unplug();
                    return verb + "ged " + unit.Serial + " " + unit.DevicePath + " (port " + unit.Where.Split(':')[1] + ")";
                case "drop":
                    int open = unit.ConnectionCount;
                    unit.Drop();
                    return "dropped " + open + " connection(s) of " + unit.Serial;
                case "down":
                    unit.Down();
                    return unit.Serial + " down (not listening on " + unit.Where + ")";
                case "up":
                    unit.Up();
                    return unit.Serial + " up, listening on " + unit.Where;
                default:
                    return "unknown command: " + line;
            }
        }

        private Distributor DistributorAt(string host)
        {
            return _distributors.FirstOrDefault(d => d.Host == host) ?? throw new ArgumentException("no distributor at " + host);
        }

        /// <summary>Stops every listener, closes every socket and unplugs the USB units.</summary>
        public void Dispose()
        {
            lock (_commandLock)
            {
                if (_disposed) return;
                _disposed = true;
                foreach (Distributor distributor in _distributors) distributor.Stop(silent: false);
                foreach (Unit unit in _units)
                {
                    if (unit.Plugged) unit.Unplug();
                    unit.Down();
                }
            }
        }
    }
}
