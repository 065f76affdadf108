using RALMEDEX.DASLib.Communication;

namespace RALMEDEX.DASLib.DASFactory
{
    public partial class WinUSBTsrAirHandling
    {
        /// <summary>
        /// A TSR AIR is a unit of the SLICE6 kind: its stack is read like a SLICE6 stack.
        /// </summary>
        public static void ResetupDASInfo(ICommunication dev, string name, bool UtilityMode)
        {
            WinUSBSlice6Handling.ResetupDASInfo(dev, name, UtilityMode);
        }
    }
}
