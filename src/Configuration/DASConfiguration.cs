namespace RALMEDEX.DASLib.Configuration
{
    /// <summary>
    /// The configuration a unit holds: the place the user gave it in the list of units.
    /// </summary>
    public class DASConfiguration
    {
        public DASConfiguration(int dasDisplayOrder)
        {
            DasDisplayOrder = dasDisplayOrder;
        }

        public int DasDisplayOrder { get; private set; }
    }
}
