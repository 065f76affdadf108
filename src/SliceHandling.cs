using RALMEDEX.DASLib.Communication;

namespace RALMEDEX.DASLib.DASFactory
{
    public abstract partial class SliceHandling
    {
        /// <summary>
        /// Reads the stack of a SLICE unit into its DASInfo with the SLICE builder, the one that
        /// knows the SIM module types. The handlers of newer models override it.
        /// </summary>
        protected virtual void SetupDASInfo(ICommunication dev, string name)
        {
            WinUSBSlice2Handling.ResetupDASInfo(dev, name, UtilityMode);
        }
    }
}
