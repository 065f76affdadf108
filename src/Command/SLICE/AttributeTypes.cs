/*
 * Keys of the attribute queries; QueryAttribute sends a key's member name, not its number, so
 * renaming a member changes the request.
 */
namespace RALMEDEX.DASLib.Command.SLICE.AttributeTypes
{
    public enum ArmAndEventAttributes
    {
        GainCodes
    }

    public enum SystemAttributes
    {
        BootCount,
        DASCalDate,
        PostTriggerSampleCountUnusedV02090000,
        UploadSampleCount,
        ColdPostTriggerDelay,
        PretriggerRecordTime,
        PostTriggerDuration,
        HeaterInhibit,
        BatteriesRequired
    }

    public enum SystemAttributes_Bridge
    {
        SenseCalDate
    }

    public enum SystemAttributesSLICE6DB
    {
        /// <summary>
        /// The value 59 never reaches the unit, because Key.ToString() yields the name "CalDate".
        /// </summary>
        CalDate = 59
    }

    public enum SystemAttributesSLICEPRODB
    {
        CalDate
    }
}
