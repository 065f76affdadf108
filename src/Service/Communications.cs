/*
 * Binds each unit model to the connection type it talks over: each class here is a
 * DASCommunication over Ethernet, WinUSB or CDC USB, some through a family base class. No class
 * adds members, so models differ only by type. A model's family appears only in its inheritance
 * chain, and its name is what Program prints.
 */
using RALMEDEX.DASLib.Connection;

namespace RALMEDEX.DASLib.Service
{
    // The unit families, each on any connection.
    public abstract class SLICE6<T> : DASCommunication<T> where T : DASConnection, new() { }
    /// <summary>
    /// SLICE6DB derives straight from DASCommunication, not from SLICE6, so a test for SLICE6 does
    /// not match the DB models.
    /// </summary>
    public abstract class SLICE6DB<T> : DASCommunication<T> where T : DASConnection, new() { }
    public abstract class TSRAIR<T> : DASCommunication<T> where T : DASConnection, new() { }
    public abstract class TDAS<T> : DASCommunication<T> where T : DASConnection, new() { }

    // The communication class of each unit model, named after its connection and model.
    public class EthernetSlice : DASCommunication<EthernetConnection> { }
    public class EthernetSlice2 : DASCommunication<EthernetConnection> { }
    public class EthernetSlice1_5 : DASCommunication<EthernetConnection> { }
    public class EthernetSliceDB : DASCommunication<EthernetConnection> { }
    public class EthernetRibeye : DASCommunication<EthernetConnection> { }
    public class EthernetSlice6 : SLICE6<EthernetConnection> { }
    public class EthernetSlice6Air : SLICE6<EthernetConnection> { }
    public class EthernetSlice6ABR : SLICE6<EthernetConnection> { }
    public class EthernetSliceTC : SLICE6<EthernetConnection> { }
    public class EthernetPowerPro : SLICE6<EthernetConnection> { }
    public class EthernetSlice6DB : SLICE6DB<EthernetConnection> { }
    public class EthernetSlice6DB3 : SLICE6DB<EthernetConnection> { }
    public class EthernetSliceProDB : SLICE6DB<EthernetConnection> { }
    public class EthernetTSRAIR : TSRAIR<EthernetConnection> { }
    public class EthernetTDAS : TDAS<EthernetConnection> { }
    public class WinUSBSlice : DASCommunication<WinUSBConnection> { }
    public class WinUSBSlice1_5 : DASCommunication<WinUSBConnection> { }
    public class WinUSBSlice6 : SLICE6<WinUSBConnection> { }
    public class WinUSBTSRAIR : TSRAIR<WinUSBConnection> { }
    /// <summary>
    /// CDCUSBConnection inherits WinUSBConnection.Open, so this model opens its device path exactly
    /// as the WinUSB ones do.
    /// </summary>
    public class CDCUSBSlice : DASCommunication<CDCUSBConnection> { }
}
