/*
 * Runs a DASFactory against TDAS units, set up by text descriptions and driven through Harness,
 * and checks how units are listed by host name. The tests check how module slots are filled in,
 * how units are removed and listed again as they go down and come back, and what happens when the
 * module query fails. Each check assigns TDASHostNames, then polls with WaitFor or WaitForUnit,
 * because units arrive on the factory's own schedule.
 */
using System.Linq;
using System.Threading;
using RALMEDEX.DASLib.Service;
using Xunit;
using ModuleType = RALMEDEX.DASLib.Service.InfoResult.Module.ModuleType;

namespace RALMEDEX.DASLib.DASFactory.Tests
{
    /// <summary>
    /// TDAS units listed by host, through DASFactory.TDASHostNames.
    /// </summary>
    public class TdasJobTests
    {
        /// <summary>
        /// A unit on port 8000 with modules in slots 1 and 3, so slot 2 has nothing in it.
        /// </summary>
        private const string Tdas = @"
unit tdas {host}:8000
  serial TD-5001
  module TOM-01 1.1 index=1 memory=1000000
  module DIM-03 1.3 index=3 memory=3000000
";

        [Fact]
        public void AUnitIsListedWithItsModulesInPlace()
        {
            using (var h = new Harness(Tdas))
            {
                h.Factory.TDASHostNames = new[] { h.Host };
                IDASCommunication das = h.WaitForUnit("TD-5001");

                Assert.IsType<EthernetTDAS>(das);
                // The gap at slot 2 is expected as an EMPTY placeholder, so the list has three
                // entries for two modules.
                Assert.Equal(new[] { "TOM-01", "EMPTY", "DIM-03" }, das.DASInfo.Modules.Select(m => m.SerialNumber).ToArray());
                Assert.Equal(new[] { ModuleType.TOM, ModuleType.Empty, ModuleType.DIM }, das.DASInfo.Modules.Select(m => m.TypeOfModule).ToArray());
                // The empty slot is expected to report 2000000 bytes, which lies between its
                // neighbours' 1000000 and 3000000.
                Assert.Equal(new ulong?[] { 1000000, 2000000, 3000000 }, das.DASInfo.Modules.Select(m => m.MaxEventStorageSpaceInBytes).ToArray());
                Assert.Equal(16, das.DASInfo.Modules[0].NumberOfChannels);
                Assert.True(h.Arrived >= 1);
            }
            // A unit with a single 5M module, which is expected to be read as a Slice.
            using (var h = new Harness("unit tdas {host}:8000\n  serial TD-5002\n  module 5M-01 1.1 index=1 memory=4000000\n"))
            {
                h.Factory.TDASHostNames = new[] { h.Host };
                IDASCommunication das = h.WaitForUnit("TD-5002");
                Assert.Equal(ModuleType.Slice, das.DASInfo.Modules[0].TypeOfModule);
                // The unit's total storage is expected to equal its one module's 4000000 bytes.
                Assert.Equal(4000000ul, das.DASInfo.MaxEventStorageSpaceInBytes);
                Assert.Equal(2u, das.DASInfo.NumberOfBytesPerSampleClock);
            }
        }

        [Fact]
        public void AUnitThatGoesIsRemovedAndListedAgainWhenBack()
        {
            using (var h = new Harness(Tdas))
            {
                // Here the host is given with an explicit port, unlike the bare host used in the
                // other tests.
                h.Factory.TDASHostNames = new[] { h.Host + ":8000" };
                h.WaitForUnit("TD-5001");

                h.World.Execute("down TD-5001");
                Assert.True(Harness.WaitFor(() => h.Removed >= 1 && h.Unit("TD-5001") == null), "no removal");

                h.World.Execute("up TD-5001");
                h.WaitForUnit("TD-5001");

                // A host taken out of the list while its unit is down stays out when the unit is back.
                h.World.Execute("down TD-5001");
                Assert.True(Harness.WaitFor(() => h.Unit("TD-5001") == null), "no removal");
                // The host list is emptied while the unit is down.
                h.Factory.TDASHostNames = new string[0];
                h.World.Execute("up TD-5001");
                // The pause gives the factory time to list the unit again if it were going to.
                Thread.Sleep(3000);
                Assert.Null(h.Unit("TD-5001"));
            }
        }

        [Fact]
        public void AFailedModuleQueryGivesPlaceholdersOnlyInUtilityMode()
        {
            // The added line makes the unit refuse the module query.
            const string refusing = Tdas + "  refuse QueryModules\n";
            using (var h = new Harness(refusing, utilityMode: true))
            {
                h.Factory.TDASHostNames = new[] { h.Host };
                // In utility mode the unit is still listed, with serial UNKNOWN and no modules.
                IDASCommunication das = h.WaitForUnit("UNKNOWN");
                Assert.Empty(das.DASInfo.Modules);
            }
            using (var h = new Harness(refusing))
            {
                h.Factory.TDASHostNames = new[] { h.Host };
                // Outside utility mode the unit is reported as failed and is never listed.
                Assert.True(Harness.WaitFor(() => h.Failed >= 1), "no DeviceFailed");
                Assert.Empty(h.Factory.GetDASList());
            }
        }
    }
}
