/*
 * Data that describes a unit: unit-level limits and dates, plus an array of Module entries. A
 * module can refer back to its InfoResult, and the InfoResult can refer to the unit's
 * IDASCommunication, so the three can be walked in either direction. Program reads only the
 * calibration date and each module's serial number, type and firmware; it treats a null Modules
 * array as empty.
 */
using System;
using System.Collections.Generic;
using RALMEDEX.DAS.Concepts.Test.Module;

namespace RALMEDEX.DASLib.Service
{
    /// <summary>
    /// What a unit reported about itself and its modules.
    /// </summary>
    public class InfoResult
    {
        public uint MaxNumberOfModules { get; set; }
        public Module[] Modules { get; set; }
        public ulong MaxEventStorageSpaceInBytes { get; set; }
        public uint NumberOfBytesPerSampleClock { get; set; }
        /// <summary>
        /// Back reference to the unit this report describes; nothing here sets it.
        /// </summary>
        public IDASCommunication OwningDAS { get; set; }
        /// <summary>
        /// Null when there is no date, and Program then prints no calibration text.
        /// </summary>
        public DateTime? CalibrationDate { get; set; }
        public int NumberOfBridgeChannels { get; set; }

        public class Module
        {
            public enum ModuleType
            {
                Unknown,
                Empty,
                Normal,
                Standard,
                SIM_PM,
                SIM_BRIDGE,
                SIM_IEPE,
                SIM_DIO,
                RIBEYE,
                Ribeye,
                TOM,
                DIM,
                Slice
            }

            public int ModuleArrayIndex { get; set; }
            /// <summary>
            /// Back reference to the report that holds this module.
            /// </summary>
            public InfoResult OwningInfoResult { get; set; }
            public int MaxRecordingSamples { get; set; }
            public int NumberOfChannels { get; set; }
            public string SerialNumber { get; set; }
            public string FirmwareVersion { get; set; }
            public RecordingMode[] SupportedModes { get; set; }
            public uint[] SupportedSampleRates { get; set; }
            public ModuleType TypeOfModule { get; set; }
            /// <summary>
            /// Keyed by a sample rate, with a float value for each.
            /// </summary>
            public Dictionary<uint, float> SampleRate2AAFrequency { get; set; }
            /// <summary>
            /// Nullable, unlike the unit-level fields of the same names, so a module can leave them
            /// unset.
            /// </summary>
            public ulong? MaxEventStorageSpaceInBytes { get; set; }
            public uint? NumberOfBytesPerSampleClock { get; set; }
            public bool IsProgrammable { get; set; }
            public DateTime? CalibrationDate { get; set; }
        }
    }
}
