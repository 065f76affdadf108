// STAND-IN for the USB bus of a Windows machine. These machines have no USB units, so the
// "bus" is a folder: the units stand-in program plugs a unit by writing one file in it that
// holds the unit's Windows-style device path and the loopback port that reaches the unit.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;

namespace RALMEDEX.DASLib.Connection.USBFramework
{
    /// <summary>
    /// The shared bus folder. Each plugged unit is one "*.dev" file: line 1 its device path
    /// (\\?\usb#vid_…&amp;pid_…#serial#{guid}), line 2 its loopback port.
    /// </summary>
    public static class UsbBus
    {
        /// <summary>
        /// The bus folder: DASLIB_USB_BUS when set, else "daslib-usb-bus" in the temp folder.
        /// </summary>
        public static string Folder { get; set; } = Environment.GetEnvironmentVariable("DASLIB_USB_BUS")
            ?? Path.Combine(Path.GetTempPath(), "daslib-usb-bus");

        private static string FileOf(string devicePath)
        {
            string name = "";
            foreach (char c in devicePath.ToLowerInvariant())
            {
                name += char.IsLetterOrDigit(c) ? c : '_';
            }
            return Path.Combine(Folder, name + ".dev");
        }

        public static void Plug(string devicePath, int port)
        {
            Directory.CreateDirectory(Folder);
            string file = FileOf(devicePath);
            File.WriteAllText(file + ".new", devicePath + "\n" + port + "\n");
            File.Copy(file + ".new", file, true);
            File.Delete(file + ".new");
        }

        public static void Unplug(string devicePath)
        {
            File.Delete(FileOf(devicePath));
        }

        /// <summary>
        /// Every plugged device path with its port.
        /// </summary>
        public static Dictionary<string, int> Devices()
        {
            var devices = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            if (!Directory.Exists(Folder))
            {
                return devices;
            }
            foreach (string file in Directory.GetFiles(Folder, "*.dev"))
            {
                try
                {
                    string[] lines = File.ReadAllLines(file);
                    devices[lines[0]] = int.Parse(lines[1]);
                }
                catch (Exception)
                {
                    // unplugged while being read
                }
            }
            return devices;
        }

        /// <summary>
        /// The USB transport: opens the pipe to the unit at devicePath.
        /// </summary>
        public static Stream Open(string devicePath, int timeout)
        {
            if (!Devices().TryGetValue(devicePath, out int port))
            {
                throw new IOException("No USB device at " + devicePath);
            }
            var client = new TcpClient();
            if (!client.ConnectAsync("127.0.0.1", port).Wait(timeout))
            {
                client.Close();
                throw new TimeoutException("USB device did not answer: " + devicePath);
            }
            return client.GetStream();
        }
    }
}
