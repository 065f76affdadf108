/*
 * Declares a disposable device that exposes its communication channel and its connect string.
 */
using RALMEDEX.DASLib.Communication;
using System;
using System.ComponentModel.Design.Serialization;

namespace RALMEDEX.DASLib.DASFactory
{
    public interface IConnectedDevice : IDisposable
    {
        void Dispose();
        ICommunication Comm { get; }
        string ConnectString { get; }
    }
}
