namespace RALMEDEX.DAS.Concepts.Test.Module
{
    /// <summary>
    /// The ways a module can record.
    /// </summary>
    public enum RecordingMode
    {
        Raw,
        Prefilter,
        Slave,
        Master,
        SampleRate,
        DualRate
    }
}
