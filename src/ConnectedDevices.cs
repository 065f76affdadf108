/*
 * Wraps communication objects behind IConnectedDevice. ConnectedBaseDevice holds an
 * IDASCommunication and exposes it both as IDASCommunication and as ICommunication. Each subclass
 * of it only narrows the constructor argument to one device class. ConnectedWinUSBTSR2 implements
 * IConnectedDevice separately around a WinUSBSlice. ConnectedDevice pairs any IConnectedDevice
 * with a DASType tag, orders by the wrapped communication object and picks either the connect
 * string or the serial number for display. Every Dispose here disposes what it holds, clears the
 * reference and swallows exceptions, so a later ToString or ConnectString on a disposed wrapper
 * throws NullReferenceException.
 */
using RALMEDEX.DASLib.Communication;
using RALMEDEX.DASLib.Connection;
using RALMEDEX.DASLib.Service;
using System;

namespace RALMEDEX.DASLib.DASFactory
{
    /// <summary>
    /// The wrapped object must also implement ICommunication for Comm and ConnectString to work,
    /// and IDisposable for Dispose to release it.
    /// </summary>
    public class ConnectedBaseDevice : IConnectedDAS, IConnectedDevice, IDisposable
    {
        /// <summary>
        /// Protected setter lets subclasses replace the wrapped object; Dispose sets it to null.
        /// </summary>
        protected IDASCommunication device { get; set; }

        public ConnectedBaseDevice(IDASCommunication _device)
        {
            this.device = _device;
        }
        /// <summary>
        /// Reads through Comm, so if the device is not an ICommunication, Comm is null and this
        /// throws NullReferenceException.
        /// </summary>
        public virtual string ConnectString   // interface
        {
            get { return Comm.ConnectString; }
        }
        public virtual ICommunication Comm   // interface
        {
            // The as-cast returns null instead of throwing when the wrapped object lacks
            // ICommunication.
            get { return this.device as ICommunication; }
        }
        public virtual IDASCommunication dasComm   // interface
        {
            get { return this.device; }
        }
        /// <summary>
        /// Shows the device serial number; after Dispose the device is null and this throws.
        /// </summary>
        public override string ToString()
        {
            return device.SerialNumber;
        }
        public virtual void Dispose()
        {
            try
            {
                // The explicit IDisposable cast throws InvalidCastException for an object that
                // does not implement it; the empty catch swallows that and any Dispose failure,
                // leaving device set in those cases.
                if (this.device != null)
                {
                    ((IDisposable)device).Dispose();
                    device = null;
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// Like every subclass of ConnectedBaseDevice below, this adds no behaviour; only the
    /// constructor parameter type limits which communication class can be wrapped.
    /// </summary>
    public class ConnectedWinUSBSlice : ConnectedBaseDevice
    {
        public ConnectedWinUSBSlice(WinUSBSlice _device)
            : base(_device)
        {}
    }

    public class ConnectedCDCUSBSlice : ConnectedBaseDevice
    {
        public ConnectedCDCUSBSlice(CDCUSBSlice _device)
            : base(_device)
        { }
    }

    public class ConnectedWinUSBSlice1_5 : ConnectedBaseDevice
    {
        public ConnectedWinUSBSlice1_5(WinUSBSlice1_5 _device)
            : base(_device)
        { }
    }
 
    public class ConnectedWinUSBSlice6 : ConnectedBaseDevice
    {
        public ConnectedWinUSBSlice6(WinUSBSlice6 _device)
            : base(_device)
        { }
    }

    public class ConnectedWinUSBTSRAIR : ConnectedBaseDevice
    {

        public ConnectedWinUSBTSRAIR(WinUSBTSRAIR device) : base(device)
        { }
    }

    public class ConnectedEthernetSlice : ConnectedBaseDevice
    {
        public ConnectedEthernetSlice(EthernetSlice _device)
            : base(_device)
        {
            
        }
    }

    public class ConnectedEthernetSlice2 : ConnectedBaseDevice
    {
        public ConnectedEthernetSlice2(EthernetSlice2 _device)
            : base(_device)
        {

        }
    }

    public class ConnectedEthernetSlice1_5 : ConnectedBaseDevice
    {
        public ConnectedEthernetSlice1_5(EthernetSlice1_5 _device)
            : base(_device)
        {

        }
    }

    public class ConnectedEthernetSlice6 : ConnectedBaseDevice
    {
        public ConnectedEthernetSlice6(EthernetSlice6 _device)
            : base(_device)
        {

        }
    }
    public class ConnectedEthernetSliceTC : ConnectedBaseDevice
    {
        public ConnectedEthernetSliceTC(EthernetSliceTC _device)
            : base(_device)
        {

        }
    }




    public class ConnectedEthernetSlice6Air : ConnectedBaseDevice
    {
        public ConnectedEthernetSlice6Air(EthernetSlice6Air _device)
            : base(_device)
        {

        }
    }

    public class ConnectedEthernetSlice6ABR : ConnectedBaseDevice
    {
        public ConnectedEthernetSlice6ABR(EthernetSlice6ABR _device)
            : base(_device)
        {

        }
    }

    public class ConnectedEthernetSlice6DB : ConnectedBaseDevice
    {
        public ConnectedEthernetSlice6DB(EthernetSlice6DB _device)
            : base(_device)
        {

        }
    }

    public class ConnectedEthernetPowerPro : ConnectedBaseDevice
    {
        public ConnectedEthernetPowerPro(EthernetPowerPro _device)
            : base(_device)
        {

        }
    }

    public class ConnectedEthernetTSRAIR : ConnectedBaseDevice
    {
        public ConnectedEthernetTSRAIR(EthernetTSRAIR _device)
            : base(_device)
        {

        }
    }

    public class ConnectedEthernetSlice6DB3 : ConnectedBaseDevice
    {
        public ConnectedEthernetSlice6DB3(EthernetSlice6DB3 _device)
            : base(_device)
        {

        }
    }

    public class ConnectedEthernetSliceProDB : ConnectedBaseDevice
    {
        public ConnectedEthernetSliceProDB(EthernetSliceProDB _device)
            : base(_device)
        {

        }
    }

    /// <summary>
    /// Wraps an EthernetSliceDB.
    /// </summary>
    public class ConnectedEthernetSDB : ConnectedBaseDevice
    {
        public ConnectedEthernetSDB(EthernetSliceDB _device)
            : base(_device)
        {

        }
    }

    public class ConnectedEthernetTDAS : ConnectedBaseDevice
    {
        public ConnectedEthernetTDAS(EthernetTDAS _device)
            : base(_device)
        {

        }
    }

    public class ConnectedEthernetRibeye : ConnectedBaseDevice
    {
        public ConnectedEthernetRibeye(EthernetRibeye _device)
            : base(_device)
        {

        }
    }

    /// <summary>
    /// Implements IConnectedDevice directly instead of inheriting ConnectedBaseDevice, so it has no
    /// IConnectedDAS or dasComm, and ConnectString is read from the WinUSBSlice itself rather than
    /// through Comm.
    /// </summary>
    public class ConnectedWinUSBTSR2 : IConnectedDevice, IDisposable
    {
        private WinUSBSlice device { get; set; }

        public ConnectedWinUSBTSR2(WinUSBSlice _device)
        {
            this.device = _device;
        }
        public string ConnectString   // interface
        {
            get { return this.device.ConnectString; }
        }
        public ICommunication Comm   // interface
        { 
            get { return this.device as ICommunication; }
        }
        public override string ToString()
        {
            return device.SerialNumber;
        }
        public void Dispose()
        {
            try
            {
                if (this.device != null)
                {
                    device.Dispose();
                    device = null;
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// Entry pairing a connected-device wrapper with its DASType; it is IComparable so lists of
    /// entries can be sorted by the wrapped communication objects.
    /// </summary>
    public class ConnectedDevice : IDisposable, IComparable<ConnectedDevice>
    {
        /// <summary>
        /// Underlying values follow declaration order with NONE at 0, so inserting a member
        /// anywhere but the end shifts the numeric value of every later member.
        /// </summary>
        public enum DASType
        {
            NONE,
            HID_SLICE,
            WINUSB_SLICE,
            G5,
            SIM,
            TOM,
            DIM,
            TSR,
            HEADS,
            MINIDAU,
            ETHERNET_SLICE,
            ETHERNET_RIBEYE,
            SLICE_DB,
            TSR2,
            ETHERNET_TDAS,
            CDCUSB_SLICE,
            ETHERNET_SLICE2,
            WINUSB_SLICE1_5,
            ETHERNET_SLICE1_5,
            ETHERNET_SLICE6,
            WINUSB_SLICE6,
            ETHERNET_SLICE6DB,
            ETHERNET_SLICE6AIR,
            ETHERNET_POWERPRO,
            ETHERNET_TSRAIR,
            ETHERNET_SLICE6DB3,
            WINUSB_TSRAIR,
            ETHERNET_SLICEPRODB,
            ETHERNET_SLICE6ABR,
            ETHERNET_SLICETC
        }

        /// <summary>
        /// Public fields, set by the constructors and writable by any caller.
        /// </summary>
        public DASType dastype;
        public IConnectedDevice dev;
        /// <summary>
        /// Selects what ToString shows; both constructors start it false.
        /// </summary>
        public bool InUpdateMode { get; set; }

        /// <summary>
        /// This instance has no device, so CompareTo or ToString on it throws
        /// NullReferenceException.
        /// </summary>
        public ConnectedDevice()
        {
            this.dev = null;
            this.dastype = ConnectedDevice.DASType.NONE;
            this.InUpdateMode = false;
        }

        public ConnectedDevice(IConnectedDevice icd, ConnectedDevice.DASType dt)
        {
            this.dev = icd;
            this.dastype = dt;
            InUpdateMode = false;
        }

        /// <summary>
        /// Delegates to the wrapped ICommunication objects' own comparison; throws if either entry
        /// has no device or if a Comm is null.
        /// </summary>
        public int CompareTo(ConnectedDevice other)
        {
            return dev.Comm.CompareTo(other.dev.Comm);
        }

        /// <summary>
        /// In update mode it shows the connect string; otherwise it uses the wrapper's ToString,
        /// which for the wrappers above is the serial number.
        /// </summary>
        public override string ToString()
        {
            if (InUpdateMode)
            {
                return dev.ConnectString;
            }
            else
            {
                return dev.ToString();
            }
        }

        /// <summary>
        /// Disposing the wrapper in turn disposes its communication object; the reference is then
        /// dropped, and any exception is swallowed.
        /// </summary>
        public void Dispose()
        {
            try
            {
                if (this.dev != null)
                {
                    dev.Dispose();
                    dev = null;
                }
            }
            catch { }
        }
    }
}
