using RALMEDEX.DASLib.Communication;
using RALMEDEX.DASLib.Service;

namespace RALMEDEX.DASLib.DASFactory
{
    public partial class WinUSBTsrAirHandling
    {
        /// <summary>
        /// A TSR AIR is a single unit of the SLICE6 kind: its stack is read like a SLICE6 stack,
        /// and it holds one module at most.
        /// </summary>
        public static void ResetupDASInfo(ICommunication dev, string name, bool UtilityMode)
        {
            WinUSBSlice6Handling.ResetupDASInfo(dev, name, UtilityMode);
            ((IDASCommunication)dev).DASInfo.MaxNumberOfModules = 1;
        }
    }
}
