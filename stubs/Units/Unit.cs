// STAND-IN for a real recorder unit: listens on loopback TCP (or the stand-in USB bus) and answers the line protocol from its description.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RALMEDEX.DASLib.Connection.USBFramework;

namespace RALMEDEX.StandIns
{
    public sealed class Unit
    {
        private readonly UnitSpec _spec;
        private readonly Listener _listener;
        private readonly List<Peer> _connections = new List<Peer>();
        private int? _firstUseDays;

        public Unit(UnitSpec spec)
        {
            _spec = spec;
            _firstUseDays = spec.FirstUseDays;
            Announced = spec.IsAnnounceable && spec.Announced;
            _listener = new Listener(spec.Host, spec.Port, Serve);
        }

        public UnitSpec Spec => _spec;
        public string Serial => _spec.Serial;
        public string Kind => _spec.Kind;
        public string Where => _spec.Host + ":" + _listener.Port;
        public bool Listening => _listener.Listening;
        public bool Announced { get; set; }
        public bool Plugged { get; private set; }

        public string DevicePath => _spec.IsUsb
            ? (@"\\?\usb#" + _spec.UsbId + "#" + _spec.Serial + "#" + Description.UsbKinds[_spec.Kind][0]).ToLowerInvariant()
            : null;

        public int ConnectionCount
        {
            get { lock (_connections) return _connections.Count; }
        }

        public void Up()
        {
            _listener.Start();
            if (Plugged) UsbBus.Plug(DevicePath, _listener.Port); // a USB unit that came back on another port
        }

        /// <summary>Stops listening and closes the open connections.</summary>
        public void Down()
        {
            _listener.Stop();
            Drop();
        }

        /// <summary>Closes the open connections (an orderly close) and keeps listening.</summary>
        public void Drop()
        {
            Peer[] open;
            lock (_connections)
            {
                open = _connections.ToArray();
                _connections.Clear();
            }
            foreach (Peer peer in open) peer.Close();
        }

        public void Plug()
        {
            UsbBus.Plug(DevicePath, _listener.Port);
            Plugged = true;
        }

        public void Unplug()
        {
            if (Plugged) UsbBus.Unplug(DevicePath);
            Plugged = false;
            Drop();
        }

        private void Serve(Peer peer)
        {
            lock (_connections) _connections.Add(peer);
            peer.ReadLines(line =>
            {
                if (line.Trim().Length > 0) peer.Send(Answer(line));
            });
            lock (_connections) _connections.Remove(peer);
            peer.Close();
        }

        /// <summary>The reply line to one request line, computed from the description and the unit's state.</summary>
        public string Answer(string request)
        {
            string[] w = request.Split(new[] { ' ', '\t', '\r' }, StringSplitOptions.RemoveEmptyEntries);
            string command = w[0];
            string Arg(int i) => i < w.Length ? w[i] : null;
            int? IntArg(int i) => int.TryParse(Arg(i), NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) ? v : (int?)null;
            const string NotRegistered = "NAK StatusAttributeNotRegistered";

            if (_spec.Refused.Contains(command)) return "NAK StatusCommandRejected";
            if (_spec.UpdateMode && command != "QueryInFirmwareUpdateMode" && command != "QueryProtocolVersion" && command != "QueryDisplayOrder")
                return "NAK StatusInUpdateMode";

            List<ModuleSpec> modules = _spec.Modules;
            ModuleSpec AtPosition(int? n) => n >= 1 && n <= modules.Count ? modules[n.Value - 1] : null;
            switch (command)
            {
                case "QueryProtocolVersion": return Ok(_spec.Protocol);
                case "QueryInFirmwareUpdateMode": return Ok(_spec.UpdateMode ? 1 : 0);
                case "QueryStackContents":
                    return Ok(new object[] { 1 + modules.Count, _spec.Serial, _spec.Firmware, 0 }
                        .Concat(modules.SelectMany(m => new object[] { m.Serial, m.Firmware, m.Type })).ToArray());
                case "QueryMSP430FirmwareVersion": return Ok(_spec.Msp430);
                case "QueryArmAndTriggerStatus": return Ok(_spec.Armed ? 1 : 0);
                case "QueryHardwareConfiguration":
                    string hardware = AtPosition(IntArg(1))?.Hardware;
                    return hardware != null ? Ok(hardware) : "NAK StatusCommandNotSupported";
                case "QueryArmAttribute":
                case "QuerySystemAttribute":
                case "QuerySystemAttributeSLICE6DB":
                case "QuerySystemAttributeSLICEPRODB":
                    return Arg(1) != null && _spec.Attributes.TryGetValue(Arg(1), out string value) ? Ok(value) : NotRegistered;
                case "QuerySystemAttribute_Bridge":
                    int? cal = Arg(2) == "SenseCalDate" ? AtPosition(IntArg(1))?.CalDays : null;
                    return cal != null ? Ok(cal) : NotRegistered;
                case "QuerySerialNumber": return Ok(_spec.Serial);
                case "QueryNumberOfLEDs": return Ok(_spec.Leds ?? modules.Count);
                case "QueryModules":
                    return Ok(new object[] { modules.Count }
                        .Concat(modules.SelectMany(m => new object[] { m.Index, m.Serial, m.Firmware })).ToArray());
                case "QueryMemoryCommand":
                    long? memory = modules.FirstOrDefault(m => m.Index - 1 == IntArg(1))?.Memory;
                    return memory != null ? Ok(memory) : NotRegistered;
                case "QueryDisplayOrder": return _spec.DisplayOrder != null ? Ok(_spec.DisplayOrder) : NotRegistered;
                case "QueryFirstUseDate": return Ok(_firstUseDays ?? 0);
                case "SetFirstUseDate":
                    int? days = IntArg(1);
                    if (days == null) return "NAK StatusCommandRejected";
                    _firstUseDays = days;
                    return "OK";
                default: return "NAK StatusUnknownCommand";
            }
        }

        private static string Ok(params object[] values)
        {
            return string.Join(" ", new[] { "OK" }.Concat(values.Select(v => Convert.ToString(v, CultureInfo.InvariantCulture))));
        }

        public override string ToString()
        {
            string state = !Listening ? "down" : "listening";
            if (_spec.IsUsb) state += Plugged ? ", plugged as " + DevicePath : ", unplugged";
            else if (_spec.IsAnnounceable) state += Announced ? ", announced" : ", not announced";
            return Serial + " " + Kind + " " + (_spec.IsUsb ? "usb " : "") + Where + " " + state + ", " + ConnectionCount + " connection(s)";
        }
    }
}
