/*
 * Two checks on what DASFactory reads from units that a distributor announces. A PowerPro unit
 * described with no attribute line is expected to report no calibration date. A module whose line
 * names a hardware kind is expected to count as programmable only on the unit with protocol 3, not
 * on the one with protocol 2.
 */
using Xunit;

namespace RALMEDEX.DASLib.DASFactory.Tests
{
    /// <summary>
    /// Rules of the communication layer that decide what the jobs read from a unit.
    /// </summary>
    public class CommunicationRuleTests
    {
        [Fact]
        public void ARefusedCalibrationAttributeClearsTheDate()
        {
            using (var h = new Harness(@"
distributor {host}
unit commandport {host}:8201
  serial SDB-8000
unit PowerPro {host}:9002
  serial PP-8002
"))
            {
                h.ListenToDistributor();
                Assert.Null(h.WaitForUnit("PP-8002").DASInfo.CalibrationDate);
            }
        }

        [Fact]
        public void TheHardwareIsOnlyQueriedFromAProtocolVersionThatHasIt()
        {
            using (var h = new Harness(@"
distributor {host}
unit commandport {host}:8201
  serial SDB-8100
unit slicebase {host}:9001
  serial SB-8101
  protocol 2
  module SIM-1 1.0 type=4 hardware=DSCMIM
unit slicebase {host}:9002
  serial SB-8102
  protocol 3
  module SIM-2 1.0 type=4 hardware=DSCMIM
"))
            {
                h.ListenToDistributor();
                // Both units carry the same module line and differ only in their protocol line.
                Assert.False(h.WaitForUnit("SB-8101").DASInfo.Modules[0].IsProgrammable);
                Assert.True(h.WaitForUnit("SB-8102").DASInfo.Modules[0].IsProgrammable);
                Assert.Equal(Service.InfoResult.Module.ModuleType.SIM_BRIDGE, h.Unit("SB-8102").DASInfo.Modules[0].TypeOfModule);
            }
        }
    }
}
