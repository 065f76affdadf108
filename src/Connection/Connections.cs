using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using RALMEDEX.DASLib.Connection.USBFramework;

namespace RALMEDEX.DASLib.Connection
{
    /// <summary>
    /// Opens the byte stream to a unit named by a connect string.
    /// </summary>
    public abstract class DASConnection
    {
        public abstract Stream Open(string connectString, int timeout);
    }

    /// <summary>
    /// TCP to the connect string "host:port".
    /// </summary>
    public class EthernetConnection : DASConnection
    {
        public override Stream Open(string connectString, int timeout)
        {
            string[] parts = connectString.Split(':');
            var client = new TcpClient();
            if (!client.ConnectAsync(parts[0], int.Parse(parts[1])).Wait(timeout))
            {
                client.Close();
                throw new TimeoutException("No answer from " + connectString);
            }
            return client.GetStream();
        }
    }

    /// <summary>
    /// A unit on the WinUSB driver; the connect string is its device path.
    /// </summary>
    public class WinUSBConnection : DASConnection
    {
        public override Stream Open(string connectString, int timeout)
        {
            return UsbBus.Open(connectString, timeout);
        }
    }

    /// <summary>
    /// A unit on the CDC (virtual serial port) driver; the connect string is its device path.
    /// </summary>
    public class CDCUSBConnection : WinUSBConnection
    {
        /// <summary>
        /// The vendor and product keys of the CDC units; a device path that holds none of them
        /// belongs to another device.
        /// </summary>
        public static List<string> RegKeys { get; } = new List<string> { "VID_2B8F&PID_0010" };
    }
}
