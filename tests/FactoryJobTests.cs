/*
 * Checks DASFactory's own surface: the instance guard, Refresh with its completion callback and
 * its refusal while busy, the order of GetSortedDASList, and DetachAllDevices. The guard is kept
 * in a private static mutex field, so the guard test frees it by reflection in
 * ReleaseInstanceFlag, leaving the next test with no flag. The other tests build their factories
 * through Harness.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using RALMEDEX.DASLib.Communication;
using RALMEDEX.DASLib.Service;
using Xunit;

namespace RALMEDEX.DASLib.DASFactory.Tests
{
    /// <summary>
    /// The factory's own surface: instance guard, refresh, sorted list, detach.
    /// </summary>
    public class FactoryJobTests
    {
        private static void ReleaseInstanceFlag()
        {
            // Reads the private static SingletonFlag field, which holds the guard's Mutex, so the
            // test can undo ownership that the probe took and no Dispose gives back.
            FieldInfo flag = typeof(DASFactory).GetField("SingletonFlag", BindingFlags.Static | BindingFlags.NonPublic);
            var mutex = (Mutex)flag.GetValue(null);
            try
            {
                // ReleaseMutex throws ApplicationException when the calling thread does not own
                // the mutex. That case is ignored so that the mutex is still closed and the field
                // still cleared.
                mutex?.ReleaseMutex();
            }
            catch (ApplicationException)
            {
                // a probe's mutex, never owned
            }
            mutex?.Close();
            flag.SetValue(null, null);
        }

        [Fact]
        public void TheInstanceGuardAllowsOneOwner()
        {
            string logs = Path.GetTempPath();
            try
            {
                // Asking twice must give true both times: a plain probe is expected not to take
                // the flag.
                Assert.True(DASFactory.CanDASFactoryStart());
                Assert.True(DASFactory.CanDASFactoryStart());

                using (var owner = new DASFactory(false, logs, true, false))
                {
                    Assert.False(DASFactory.CanDASFactoryStart());
                    Assert.Throws<SingletonFaultException>(() => new DASFactory(false, logs, true, false));
                }
                // Dispose gives the flag back, so a new owner can be built.
                Assert.True(DASFactory.CanDASFactoryStart());
                new DASFactory(false, logs, true, false).Dispose();

                // With true, the probe is expected to take the flag itself. After that no factory
                // can be built, and only ReleaseInstanceFlag in finally frees the flag.
                Assert.True(DASFactory.CanDASFactoryStart(true));
                Assert.False(DASFactory.CanDASFactoryStart());
                Assert.Throws<SingletonFaultException>(() => new DASFactory(false, logs, true, false));
            }
            finally
            {
                ReleaseInstanceFlag();
            }
        }

        [Fact]
        public void RefreshFinishesOnceAndRefusesASecondMeanwhile()
        {
            using (var h = new Harness("unit usb-slice1_5 usb\n  serial U15-7101\n", withFactory: false))
            {
                // USB on; no message loop runs on this thread, so only a refresh connects the unit.
                h.Use(new DASFactory(false, false));
                Exception meanwhile = null;
                // This handler runs while the first Refresh is still running, so its own Refresh
                // is expected to throw BusyException. The exception is kept for the test thread to
                // check.
                h.Factory.DeviceArrived += (sender, e) =>
                {
                    try
                    {
                        h.Factory.Refresh(() => { });
                    }
                    catch (Exception ex)
                    {
                        meanwhile = ex;
                    }
                };
                int finished = 0;
                // The callback is counted with Interlocked because it may run on a thread other
                // than the test's.
                h.Factory.Refresh(() => Interlocked.Increment(ref finished));

                Assert.True(Harness.WaitFor(() => finished == 1), "the refresh did not finish");
                Assert.NotNull(h.Unit("U15-7101"));
                Assert.IsType<BusyException>(meanwhile);
                // A null callback is refused with ArgumentException.
                Assert.Throws<ArgumentException>(() => h.Factory.Refresh(null));
                // Still 1 after another 500 ms, so the callback did not run a second time.
                Thread.Sleep(500);
                Assert.Equal(1, finished);
            }
        }

        [Fact]
        public void TheSortedListFollowsDisplayOrderThenSerialWithTheCommandPortBeforeItsUnits()
        {
            using (var h = new Harness(@"
distributor {host}
unit commandport {host}:8201
  serial SDB-7200
  displayorder 0
unit slicebase {host}:9001
  serial SB-7201
  displayorder 2
  announced no
unit slice_1_5_base {host}:9002
  serial S15-7202
  displayorder 1
  announced no
unit slice2base {host}:9003
  serial S2-7203
  displayorder 2
  announced no
unit ribeye {host}:9004
  serial RB-7204
  leds 2
  displayorder 3
  announced no
"))
            {
                // The sorted list at each arrival holds every listed unit, the command port too while it is alone.
                int shortLists = 0;
                h.Factory.DeviceArrived += (sender, e) =>
                {
                    // Any arrival at which the two lists differ in length is counted; the test
                    // expects none.
                    if (h.Factory.GetSortedDASList().Count != h.Factory.GetDASList().Count)
                        Interlocked.Increment(ref shortLists);
                };
                h.ListenToDistributor();
                // Only the command port is announced at first, and it is listed as two entries: an
                // EthernetSliceDB and an EthernetSlice1_5, both with serial SDB-7200.
                Assert.True(Harness.WaitFor(() => h.Factory.GetDASList().Count == 2), "listed: " + string.Join(", ", h.Serials()));
                foreach (string serial in new[] { "SB-7201", "S15-7202", "S2-7203", "RB-7204" })
                    h.World.Execute("announce " + serial);
                // The 2 entries already listed plus the 4 announced units give 6.
                Assert.True(Harness.WaitFor(() => h.Factory.GetDASList().Count == 6), "listed: " + string.Join(", ", h.Serials()));

                var sorted = h.Factory.GetSortedDASList();
                // displayorder 0 puts both SDB-7200 entries first, then S15-7202 with 1. SB-7201
                // and S2-7203 share 2 and are ordered by serial, S2 before SB because 2 sorts
                // before B. RB-7204 with 3 comes last.
                Assert.Equal(new[] { "SDB-7200", "SDB-7200", "S15-7202", "S2-7203", "SB-7201", "RB-7204" }, sorted.Select(das => das.SerialNumber).ToArray());
                Assert.Equal(0, shortLists);
                // The ribeye's SerialNumbers holds the unit serial followed by its two module
                // serials.
                Assert.Equal(new[] { "RB-7204", "RB-7204-0", "RB-7204-1" }, ((ICommunication)sorted[5]).DASInfo.SerialNumbers);
                Assert.IsType<EthernetSliceDB>(sorted[0]);
                Assert.IsType<EthernetSlice1_5>(sorted[1]);
                Assert.Equal(h.Host + ":8201", ((ICommunication)sorted[0]).ConnectString);
                Assert.Contains(h.Factory.GetDevList(), comm => comm is EthernetSliceDB);
            }
        }

        [Fact]
        public void DetachingEveryUnitRaisesOneRemoval()
        {
            using (var h = new Harness("unit tdas {host}:8000\n  serial TD-7301\nunit tdas {host}:8001\n  serial TD-7302\n"))
            {
                // No distributor is described, so the units are reached through TDASHostNames. The
                // bare host is expected to reach the unit at port 8000, and host:8001 the second
                // unit.
                h.Factory.TDASHostNames = new[] { h.Host, h.Host + ":8001" };
                h.WaitForUnit("TD-7301");
                h.WaitForUnit("TD-7302");
                int removed = h.Removed;

                h.Factory.DetachAllDevices();
                Thread.Sleep(1000);
                Assert.Empty(h.Factory.GetDASList());
                // Two units are detached, but the count rises by exactly one: a single
                // DeviceRemoved is expected for all of them.
                Assert.Equal(removed + 1, h.Removed);
            }
        }
    }
}
