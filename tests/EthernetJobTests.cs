/*
 * Drives DASFactory against a UnitWorld whose distributor announces units on the harness's
 * loopback address, then checks what the factory lists, removes or leaves out as units are
 * announced, withdrawn, dropped or fail their queries. Each test builds a Harness from the
 * CommandPort description plus its own units and points the factory at the distributor with
 * ListenToDistributor. It then changes the world with UnitWorld.Execute commands such as withdraw,
 * drop and distributor stop, and polls the list with Harness.WaitFor. Two tests act as the
 * distributor themselves through a TcpListener, to see how the factory dials and keeps its link.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using RALMEDEX.DASLib.Communication;
using RALMEDEX.DASLib.Service;
using Xunit;
using ModuleType = RALMEDEX.DASLib.Service.InfoResult.Module.ModuleType;

namespace RALMEDEX.DASLib.DASFactory.Tests
{
    /// <summary>
    /// Units announced by a SLICE distributor, through DASFactory.SliceDBHostNames.
    /// </summary>
    public class EthernetJobTests
    {
        /// <summary>
        /// Most tests put their own units after this distributor and its command-port unit, so
        /// SDB-1000 is listed and counted among the arrivals too.
        /// </summary>
        private const string CommandPort = @"
distributor {host}
unit commandport {host}:8201
  serial SDB-1000
";

        private static IDASCommunication At(Harness h, string port)
        {
            return h.Factory.GetDASList().FirstOrDefault(das => ((ICommunication)das).ConnectString == h.Host + ":" + port);
        }

        [Fact]
        public void AnnouncedUnitsAreListedWithWhatTheyHold()
        {
            using (var h = new Harness(CommandPort + @"
unit slice6db {host}:9001
  serial S6DB-1001
  firmware 2.4.0
  module S6M-11 2.0.1 type=1
  module S6M-12 2.0.2 type=2
  attribute CalDate 2021-05-04
unit ribeye {host}:9004
  serial RB-1004
  leds 2
"))
            {
                h.ListenToDistributor();
                IDASCommunication slice = h.WaitForUnit("S6DB-1001");
                IDASCommunication ribeye = h.WaitForUnit("RB-1004");

                // The unit kind in the description picks the class: slice6db gives
                // EthernetSlice6DB and ribeye gives EthernetRibeye.
                Assert.IsType<EthernetSlice6DB>(slice);
                Assert.Equal("2.4.0", ((ICommunication)slice).FirmwareVersion);
                Assert.Equal(new DateTime(2021, 5, 4), slice.DASInfo.CalibrationDate);
                Assert.Equal(new[] { "S6M-11", "S6M-12" }, slice.DASInfo.Modules.Select(m => m.SerialNumber).ToArray());
                Assert.Equal(new[] { "2.0.1", "2.0.2" }, slice.DASInfo.Modules.Select(m => m.FirmwareVersion).ToArray());
                // The module lines' type=1 and type=2 are expected as Normal and Standard.
                Assert.Equal(new[] { ModuleType.Normal, ModuleType.Standard }, slice.DASInfo.Modules.Select(m => m.TypeOfModule).ToArray());

                Assert.IsType<EthernetRibeye>(ribeye);
                // leds 2 yields two modules named after the unit serial with the suffixes -0 and
                // -1, each of type RIBEYE.
                Assert.Equal(new[] { "RB-1004-0", "RB-1004-1" }, ribeye.DASInfo.Modules.Select(m => m.SerialNumber).ToArray());
                Assert.All(ribeye.DASInfo.Modules, m => Assert.Equal(ModuleType.RIBEYE, m.TypeOfModule));

                Assert.Contains(h.Factory.GetDevList(), comm => comm is EthernetRibeye);
                // At least two arrivals rather than exactly two, since the command port arrives as
                // well.
                Assert.True(h.Arrived >= 2);
                Assert.Equal(0, h.Failed);
            }
        }

        [Fact]
        public void GoodbyeAndAHostTakenOutRemoveUnits()
        {
            using (var h = new Harness(CommandPort + @"
unit PowerPro {host}:9003
  serial PP-1103
unit slice6_falcon {host}:9005
  serial ABR-1105
unit slicebase {host}:9006
  serial SB-1106
  module SIM-1 1.0 type=4
"))
            {
                h.ListenToDistributor();
                h.WaitForUnit("PP-1103");
                h.WaitForUnit("ABR-1105");
                h.WaitForUnit("SB-1106");

                // withdraw tells the distributor's clients, here the factory, that the unit is
                // gone, while the unit itself keeps listening.
                h.World.Execute("withdraw PP-1103");
                h.World.Execute("withdraw ABR-1105");
                Assert.True(Harness.WaitFor(() => h.Unit("PP-1103") == null && h.Unit("ABR-1105") == null), "withdrawn units stay listed");
                // Only one removal is required, so the test does not fix how many events two
                // withdrawals raise.
                Assert.True(h.Removed >= 1);
                Assert.NotNull(h.Unit("SB-1106"));

                // Emptying the host list is expected to drop every unit at once, since the next
                // assertion runs without waiting.
                h.Factory.SliceDBHostNames = new string[0];
                Assert.Empty(h.Factory.GetDASList());
            }
        }

        [Fact]
        public void AUnitThatFailsItsQueryIsNotListedAndOneInUpdateModeIsListedEmpty()
        {
            using (var h = new Harness(CommandPort + @"
unit slice6base {host}:9001
  serial S6-1201
  refuse QueryStackContents
unit slice6Air {host}:9002
  serial AIR-1202
  updatemode yes
"))
            {
                h.ListenToDistributor();
                // The unit in update mode is expected to be listed, but with no modules and a
                // module capacity of 10.
                Assert.True(Harness.WaitFor(() => At(h, "9002") != null), "the unit in update mode is not listed");
                Assert.Empty(At(h, "9002").DASInfo.Modules);
                Assert.Equal(10u, At(h, "9002").DASInfo.MaxNumberOfModules);

                // The unit that refuses QueryStackContents is checked only after a failure has
                // been counted, so its absence is not judged too early.
                Assert.True(Harness.WaitFor(() => h.Failed >= 1), "no DeviceFailed");
                Assert.Null(At(h, "9001"));
            }
        }

        [Fact]
        public void InUtilityModeAFailedStackQueryGivesPlaceholders()
        {
            // Same refused query as above, but with utilityMode the unit is expected to be listed
            // with UNKNOWN for serial and firmware instead of being left out.
            using (var h = new Harness(CommandPort + @"
unit slice6base {host}:9001
  serial S6-1301
  refuse QueryStackContents
", utilityMode: true))
            {
                h.ListenToDistributor();
                Assert.True(Harness.WaitFor(() => At(h, "9001") != null), "the unit is not listed");
                IDASCommunication das = At(h, "9001");
                Assert.Equal("UNKNOWN", das.SerialNumber);
                Assert.Equal("UNKNOWN", ((ICommunication)das).FirmwareVersion);
                Assert.Empty(das.DASInfo.Modules);
            }
        }

        [Fact]
        public void AnInvalidLineIsAnsweredNakInTheHeartbeatLog()
        {
            using (var h = new Harness(CommandPort))
            {
                // The distributor's log is read from logs/<host>.log under the working directory,
                // for example logs/127.0.0.10.log. It is deleted first so that lines from an
                // earlier run cannot match.
                string log = Path.Combine(Environment.CurrentDirectory, "logs", h.Host + ".log");
                File.Delete(log);
                h.ListenToDistributor();
                h.WaitForUnit("SDB-1000");
                // UnitWorld broadcasts everything after the host, here hello nosuchunit
                // <host>:9009, to the distributor's clients, naming a serial that no unit has.
                h.World.Execute("send " + h.Host + " hello nosuchunit " + h.Host + ":9009");
                string[] lines = null;
                int at = -1;
                Assert.True(Harness.WaitFor(() =>
                {
                    // An IOException while the file is being written counts as not yet, and
                    // polling goes on.
                    try { lines = File.ReadAllLines(log); }
                    catch (IOException) { return false; }
                    at = Array.FindIndex(lines, line => line.Contains("<- hello nosuchunit"));
                    // The answer is checked only once a line follows the logged one.
                    return at >= 0 && at + 1 < lines.Length;
                }), "the line and its answer are not logged");
                Assert.EndsWith("-> NAK", lines[at + 1]);
            }
        }

        [Fact]
        public void LosingTheDistributorDropsItsUnitsUntilItIsBack()
        {
            using (var h = new Harness(CommandPort + @"
unit slice6base {host}:9001
  serial S6-1401
"))
            {
                h.ListenToDistributor();
                h.WaitForUnit("S6-1401");
                // The distributor is stopped silently, so its clients are told nothing and the
                // factory has to notice the loss itself; this is why the wait is the longer 45 s.
                h.World.Execute("distributor stop " + h.Host);
                Assert.True(Harness.WaitFor(() => h.Unit("S6-1401") == null, 45), "units stay listed");
                Assert.True(h.Removed >= 1);

                h.World.Execute("distributor start " + h.Host);
                h.WaitForUnit("S6-1401");
                // The host list is expected to survive the loss, so the distributor is dialled
                // again without the list being set anew.
                Assert.Equal(new[] { h.Host }, h.Factory.SliceDBHostNames);
                // The link of the dropped unit is closed: only the new one stays open.
                Assert.True(Harness.WaitFor(() => h.World.Execute("list").Contains("S6-1401 slice6base " + h.Host + ":9001 listening, announced, 1 connection(s)"), 5),
                    h.World.Execute("list"));
            }
        }

        private static TcpClient Accept(TcpListener listener)
        {
            // Waits at most 20 s for the factory to connect, and reads Result only after the wait
            // has succeeded.
            var accept = listener.AcceptTcpClientAsync();
            Assert.True(accept.Wait(20000), "the distributor was not dialled again");
            return accept.Result;
        }

        [Fact]
        public void ADistributorThatClosesTheLinkIsDialledAgain()
        {
            // No distributor is described, so the TcpListener below answers at the distributor
            // port on the harness address.
            using (var h = new Harness(""))
            {
                var distributor = new TcpListener(IPAddress.Parse(h.Host), StandIns.Distributor.Port);
                distributor.Start();
                try
                {
                    h.ListenToDistributor();
                    // The first link is closed at once, and the factory is expected to dial again.
                    Accept(distributor).Close();
                    // This link closes on the keep-alive request, asked for after 5 s without a hello.
                    using (TcpClient link = Accept(distributor))
                    {
                        var writer = new StreamWriter(link.GetStream()) { AutoFlush = true };
                        var reader = new StreamReader(link.GetStream());
                        writer.WriteLine("heartbeat");
                        // The 6 s pause is longer than the 5 s named above, so the request should
                        // be among the lines read next.
                        Thread.Sleep(6000);
                        writer.WriteLine("heartbeat");
                        string line;
                        // Lines are skipped until the expected request arrives; if the link closes
                        // first, line is null and the assertion fails.
                        while ((line = reader.ReadLine()) != null && line != "<5,3,2>")
                        {
                        }
                        Assert.Equal("<5,3,2>", line);
                    }
                    // After this link is disposed, the factory is expected to dial a third time.
                    Accept(distributor).Close();
                }
                finally
                {
                    distributor.Stop();
                }
            }
        }

        [Fact]
        public void ACapableDistributorTakesTheKeepAliveHandOffAndAnotherGoesOn()
        {
            const string units = @"
unit slice6base {host}:9001
  serial S6-1501
unit slice6base {host}:9002
  serial S6-1502
  announced no
";
            using (var h = new Harness(CommandPort.Replace("distributor {host}", "distributor {host} keepalive=yes") + units))
            {
                h.ListenToDistributor();
                h.WaitForUnit("S6-1501");
                // Both harnesses wait 8 s after the first unit is listed before announcing
                // S6-1502, so the only difference between the two runs is keepalive=yes on the
                // distributor line.
                Thread.Sleep(8000);
                h.World.Execute("announce S6-1502");
                Thread.Sleep(4000);
                // With keepalive=yes, the late announcement is expected not to be listed within 4
                // s while S6-1501 stays listed; the second harness expects the same announcement
                // to arrive.
                Assert.Null(h.Unit("S6-1502"));
                Assert.NotNull(h.Unit("S6-1501"));
            }
            using (var h = new Harness(CommandPort + units))
            {
                h.ListenToDistributor();
                h.WaitForUnit("S6-1501");
                Thread.Sleep(8000);
                h.World.Execute("announce S6-1502");
                h.WaitForUnit("S6-1502");
            }
        }

        [Fact]
        public void AFamilyUnitThatDropsItsLinkIsReportedRemovedAndTheUnitsAreListedAgain()
        {
            using (var h = new Harness(CommandPort + @"
unit tsrair {host}:9001
  serial TSR-1601
unit slice6base {host}:9002
  serial S6-1602
"))
            {
                h.ListenToDistributor();
                h.WaitForUnit("TSR-1601");
                h.WaitForUnit("S6-1602");
                // The count is taken before the drop, so only removals caused by the drop are
                // compared.
                int removed = h.Removed;
                h.World.Execute("drop TSR-1601");
                // One removal for the unit, one for the distributor link it drops.
                Assert.True(Harness.WaitFor(() => h.Removed >= removed + 2), "no DeviceRemoved");
                Assert.True(Harness.WaitFor(() => h.Unit("S6-1602") != null && h.Unit("TSR-1601") != null), "the units are not listed again");
                removed = h.Removed;
                // No further removals within 5 s: the relisted units are expected to stay
                // connected.
                Thread.Sleep(5000);
                Assert.Equal(removed, h.Removed);
                // Ordinal order puts S6 before SDB because 6 sorts before D, then TSR. Exactly
                // these three entries means no extra entry is left behind from the dropped link.
                Assert.Equal(new[] { "S6-1602", "SDB-1000", "TSR-1601" }, h.Serials().OrderBy(s => s).ToArray());
            }
        }
    }
}
