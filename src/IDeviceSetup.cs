/*
 * Declares a setup contract for one device type: it reports the type's GUID, product ID and DAS
 * type, checks or queries ConnectedDevice instances, and produces communication objects.
 */
using RALMEDEX.DASLib.Communication;
using System;

namespace RALMEDEX.DASLib.DASFactory
{
    public interface IDeviceSetup
    {
        bool QueryInformation(ConnectedDevice dev);

        ICommunication GetICommunication();
        ICommunication GetICommunication(ConnectedDevice dev);
        /// <summary>
        /// Works from an ICommunication passed in, whereas both GetICommunication overloads return
        /// one.
        /// </summary>
        IConnectedDevice GetIConnectedDevice(ICommunication comm);
        bool IsCorrectType(ConnectedDevice dev);

        ConnectedDevice.DASType GetDASType();

        Guid GetGuid();

        int GetProductID();

        string GetProductIDString();


        /// <summary>
        /// Sets the handling for Attach and Detaches 
        /// </summary>
        void SetHandler(DeviceHandling handler);
    }
}
