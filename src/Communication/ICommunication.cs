using System;
using RALMEDEX.DASLib.Communication.ProtocolLimited;

namespace RALMEDEX.DASLib.Communication
{
    /// <summary>
    /// Called once a background connect or disconnect has finished.
    /// </summary>
    public delegate bool CommunicationCallback(ICommunicationReport report);

    public enum CommunicationResult
    {
        DASIF_OK,
        ErrorNone,
        FaultRemoved,
        FaultAssignment,
        FaultConnect
    }

    /// <summary>
    /// The outcome of a connect or disconnect, with the state the caller handed in.
    /// </summary>
    public interface ICommunicationReport
    {
        object UserState { get; }
        CommunicationResult Result { get; }
    }

    /// <summary>
    /// The link to one unit: it is opened and closed in the background and carries the
    /// request/reply exchange of the commands.
    /// </summary>
    public interface ICommunication : IComparable<ICommunication>
    {
        string ConnectString { get; }
        bool Connected { get; }
        int ProtocolVersion { get; set; }
        string FirmwareVersion { get; set; }
        string SerialNumber { get; set; }
        ICommunication_DASInfo DASInfo { get; set; }

        bool IsCommandSupported(Commands command);

        void Connect(string connectString, CommunicationCallback callback, object userState, int timeout);

        /// <param name="synchronous">true: close before returning; false: close in the background</param>
        void Disconnect(bool synchronous, CommunicationCallback callback, object userState, int timeout);

        /// <summary>
        /// Sends one request line and returns the values of the unit's OK reply.
        /// </summary>
        string[] Exchange(string request, int timeout);
    }

    /// <summary>
    /// Serial numbers and firmware versions of a unit, the unit itself first.
    /// </summary>
    public class ICommunication_DASInfo
    {
        public string[] SerialNumbers { get; set; }
        public string[] FirmwareVersions { get; set; }

        public ICommunication_DASInfo()
        {
        }

        public ICommunication_DASInfo(string[] serialNumbers, string[] firmwareVersions)
        {
            SerialNumbers = serialNumbers;
            FirmwareVersions = firmwareVersions;
        }
    }
}
