using System;

using RALMEDEX.DASLib.Service;

namespace RALMEDEX.DASLib.DASFactory
{
    /// <summary>
    /// Interface class to handle generic connected device needs for DAS Factory.
    /// </summary>
    public interface IConnectedDAS : IConnectedDevice, IDisposable
    {
        /// <summary>
        /// Communication channel of the connected device.
        /// </summary>
        IDASCommunication dasComm{ get; }
    }
}
