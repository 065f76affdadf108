// STAND-IN for real recorder hardware: parses the plain-text description of the stand-in units and distributors.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;

namespace RALMEDEX.StandIns
{
    public sealed class DistributorSpec
    {
        public string Host;
        public bool KeepAlive;
        public int HeartbeatMs = 1000;
    }

    public sealed class ModuleSpec
    {
        public string Serial, Firmware, Hardware;
        public int Type = 1, Index;
        public int? CalDays;
        public long? Memory;
    }

    public sealed class UnitSpec
    {
        public string Kind, Host, Serial, UsbId;
        public int Port;
        public string Firmware = "1.0.0", Protocol = "3", Msp430 = "1.0";
        public bool Armed, UpdateMode, Announced = true, Plugged = true;
        public int? Leds, DisplayOrder, FirstUseDays;
        public readonly Dictionary<string, string> Attributes = new Dictionary<string, string>();
        public readonly List<ModuleSpec> Modules = new List<ModuleSpec>();
        public readonly HashSet<string> Refused = new HashSet<string>();

        public bool IsUsb => Kind.StartsWith("usb-");
        /// <summary>Network kinds that a distributor announces (all but tdas and commandport).</summary>
        public bool IsAnnounceable => !IsUsb && Kind != "tdas" && Kind != "commandport";
    }

    public sealed class Description
    {
        public static readonly string[] DistributorKinds = { "slicebase", "slice2base", "slice_1_5_base", "slice6base", "slice6Air",
            "slice6_falcon", "slice6db", "PowerPro", "tsrair", "slice6db3", "sliceprodb", "SliceTC", "ribeye" };

        /// <summary>Per USB kind: interface GUID and default usbid.</summary>
        public static readonly Dictionary<string, string[]> UsbKinds = new Dictionary<string, string[]>
        {
            ["usb-slice"] = new[] { "{f99ef36a-85f6-4042-9416-e05527c43a35}", "vid_2b8f&pid_0008" },
            ["usb-slice2"] = new[] { "{fb10e3ff-ece3-410e-beeb-719096813fb9}", "vid_2b8f&pid_0010" },
            ["usb-slice1_5"] = new[] { "{d80bb9a9-2879-4d40-af1c-794b1e7956e4}", "vid_2b8f&pid_0015" },
            ["usb-tsrair"] = new[] { "{ce2ed31a-2b65-4bae-826b-caf5e3120649}", "vid_2b8f&pid_0020" },
        };

        public readonly List<DistributorSpec> Distributors = new List<DistributorSpec>();
        public readonly List<UnitSpec> Units = new List<UnitSpec>();

        public static int Days(string date)
        {
            return (int)(DateTime.ParseExact(date, "yyyy-MM-dd", CultureInfo.InvariantCulture) - new DateTime(1970, 1, 1)).TotalDays;
        }

        private static bool IsDate(string text)
        {
            return DateTime.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _);
        }

        private static bool YesNo(string word)
        {
            if (word == "yes") return true;
            if (word == "no") return false;
            throw new FormatException("expected yes or no, got '" + word + "'");
        }

        private static int Int(string word) => int.Parse(word, NumberStyles.None, CultureInfo.InvariantCulture);

        public static Description Parse(string text)
        {
            var description = new Description();
            UnitSpec unit = null;
            string unitLine = null;
            string[] lines = text.Replace("\r", "").Split('\n');
            for (int n = 0; n < lines.Length; n++)
            {
                string line = lines[n];
                int hash = line.IndexOf('#');
                string[] w = (hash >= 0 ? line.Substring(0, hash) : line)
                    .Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (w.Length == 0) continue;
                try
                {
                    if (w[0] == "distributor")
                    {
                        Finish(description, unit, unitLine);
                        unit = null;
                        description.Distributors.Add(ParseDistributor(w));
                    }
                    else if (w[0] == "unit")
                    {
                        Finish(description, unit, unitLine);
                        unit = ParseUnit(w);
                        unitLine = "line " + (n + 1) + " '" + line.Trim() + "'";
                    }
                    else if (unit == null)
                    {
                        throw new FormatException("not inside a unit block");
                    }
                    else
                    {
                        ParseUnitLine(unit, w);
                    }
                }
                catch (Exception e) when (e is FormatException || e is OverflowException || e is IndexOutOfRangeException)
                {
                    throw new FormatException("line " + (n + 1) + " '" + line.Trim() + "': " + e.Message, e);
                }
            }
            Finish(description, unit, unitLine);
            return description;
        }

        private static DistributorSpec ParseDistributor(string[] w)
        {
            var d = new DistributorSpec { Host = IPAddress.Parse(w[1]).ToString() };
            foreach (string option in w.Skip(2))
            {
                if (option.StartsWith("keepalive=")) d.KeepAlive = YesNo(option.Substring(10));
                else if (option.StartsWith("heartbeat=")) d.HeartbeatMs = Int(option.Substring(10));
                else throw new FormatException("unknown option '" + option + "'");
            }
            return d;
        }

        private static UnitSpec ParseUnit(string[] w)
        {
            if (w.Length != 3) throw new FormatException("expected: unit <kind> <where>");
            string kind = DistributorKinds.Concat(new[] { "tdas", "commandport" }).Concat(UsbKinds.Keys)
                .FirstOrDefault(k => string.Equals(k, w[1], StringComparison.OrdinalIgnoreCase))
                ?? throw new FormatException("unknown unit kind '" + w[1] + "'");
            var unit = new UnitSpec { Kind = kind };
            if (unit.IsUsb)
            {
                if (w[2] != "usb") throw new FormatException("a USB unit's place is the word usb");
                unit.Host = "127.0.0.1";
                unit.UsbId = UsbKinds[kind][1];
            }
            else
            {
                int colon = w[2].LastIndexOf(':');
                if (colon < 0) throw new FormatException("expected host:port, got '" + w[2] + "'");
                unit.Host = IPAddress.Parse(w[2].Substring(0, colon)).ToString();
                unit.Port = Int(w[2].Substring(colon + 1));
            }
            return unit;
        }

        private static void ParseUnitLine(UnitSpec unit, string[] w)
        {
            string one = w.Length == 2 ? w[1] : null;
            if (one == null && w[0] != "attribute" && w[0] != "module") throw new FormatException("expected: " + w[0] + " <value>");
            switch (w[0])
            {
                case "serial": unit.Serial = one; break;
                case "firmware": unit.Firmware = one; break;
                case "protocol": unit.Protocol = one; break;
                case "msp430": unit.Msp430 = one; break;
                case "armed": unit.Armed = YesNo(one); break;
                case "updatemode": unit.UpdateMode = YesNo(one); break;
                case "leds": unit.Leds = Int(one); break;
                case "displayorder": unit.DisplayOrder = Int(one); break;
                case "firstuse": unit.FirstUseDays = Days(one); break;
                case "refuse": unit.Refused.Add(one); break;
                case "announced":
                    if (unit.IsUsb) throw new FormatException("announced is for network units");
                    unit.Announced = YesNo(one); break;
                case "plugged":
                    if (!unit.IsUsb) throw new FormatException("plugged is for USB units");
                    unit.Plugged = YesNo(one); break;
                case "usbid":
                    if (!unit.IsUsb) throw new FormatException("usbid is for USB units");
                    unit.UsbId = one.ToLowerInvariant(); break;
                case "attribute":
                    if (w.Length != 3) throw new FormatException("expected: attribute <Key> <value>");
                    unit.Attributes[w[1]] = IsDate(w[2]) ? Days(w[2]).ToString(CultureInfo.InvariantCulture) : w[2];
                    break;
                case "module":
                    unit.Modules.Add(ParseModule(w, unit.Modules.Count));
                    break;
                default: throw new FormatException("unknown line '" + w[0] + "'");
            }
        }

        private static ModuleSpec ParseModule(string[] w, int position)
        {
            if (w.Length < 3) throw new FormatException("expected: module <serial> <firmware> [options]");
            var m = new ModuleSpec { Serial = w[1], Firmware = w[2], Index = position + 1 };
            foreach (string option in w.Skip(3))
            {
                int eq = option.IndexOf('=');
                string value = eq > 0 ? option.Substring(eq + 1) : throw new FormatException("unknown option '" + option + "'");
                switch (option.Substring(0, eq))
                {
                    case "type": m.Type = Int(value); break;
                    case "index": m.Index = Int(value); break;
                    case "cal": m.CalDays = Days(value); break;
                    case "hardware": m.Hardware = value; break;
                    case "memory": m.Memory = long.Parse(value, NumberStyles.None, CultureInfo.InvariantCulture); break;
                    default: throw new FormatException("unknown option '" + option + "'");
                }
            }
            return m;
        }

        private static void Finish(Description description, UnitSpec unit, string unitLine)
        {
            if (unit == null) return;
            if (unit.Serial == null) throw new FormatException(unitLine + ": the unit has no serial line");
            if (description.Units.Any(u => u.Serial == unit.Serial))
                throw new FormatException(unitLine + ": serial " + unit.Serial + " is used twice");
            description.Units.Add(unit);
        }
    }
}
