/*
 * Runs USB units through a DASFactory built with the hidden-form constructor. The tests check that
 * plugging a unit lists it, that unplugging removes it, and that a refresh connects only some CDC
 * units. WithHiddenFormFactory has to finish before any test uses the factory.
 */
using System.Threading;
using RALMEDEX.DASLib.Service;
using Xunit;

namespace RALMEDEX.DASLib.DASFactory.Tests
{
    /// <summary>
    /// USB units on the stand-in bus, through a factory built with the hidden-form constructor.
    /// </summary>
    public class UsbJobTests
    {
        /// <summary>
        /// Builds the harness without its own factory and installs one made with the hidden-form
        /// constructor.
        /// </summary>
        private static Harness WithHiddenFormFactory(string description)
        {
            var h = new Harness(description, withFactory: false);
            h.Factory = new DASFactory(false, false, h.Count, h.Count, h.Count);
            // It waits for InitComplete, so tests never use the factory before its initialisation
            // has run.
            Assert.True(Harness.WaitFor(() => h.Factory.InitComplete), "Init did not run on the form thread");
            return h;
        }

        [Fact]
        public void APluggedUnitIsListedThroughTheWindowMessageAndGoesWhenUnplugged()
        {
            // The unit starts unplugged, so it can only arrive through the plug command.
            using (Harness h = WithHiddenFormFactory(@"
unit usb-slice1_5 usb
  serial U15-6001
  plugged no
  module U15M-1 1.0 type=2
"))
            {
                h.World.Execute("plug U15-6001");
                IDASCommunication das = h.WaitForUnit("U15-6001");
                Assert.IsType<WinUSBSlice1_5>(das);
                Assert.Single(das.DASInfo.Modules);
                // One factory connects a plugged unit once.
                Thread.Sleep(1000);
                Assert.Equal(1, h.Arrived);

                h.World.Execute("unplug U15-6001");
                Assert.True(Harness.WaitFor(() => h.Removed >= 1 && h.Unit("U15-6001") == null), "no removal");
            }
        }

        [Fact]
        public void ACdcPathWithoutARegistryKeyIsNotConnected()
        {
            // Two slice2 units, and only the second has a usbid line.
            using (Harness h = WithHiddenFormFactory(@"
unit usb-slice2 usb
  serial U2-6002
unit usb-slice2 usb
  serial U2-6003
  usbid vid_1111&pid_2222
"))
            {
                int refreshed = 0;
                // Interlocked keeps the count atomic if the refresh callback runs on another
                // thread.
                h.Factory.Refresh(() => Interlocked.Increment(ref refreshed));
                Assert.True(Harness.WaitFor(() => refreshed == 1), "the refresh did not finish");
                Assert.IsType<CDCUSBSlice>(h.WaitForUnit("U2-6002"));
                // Only U2-6002 is expected to be connected; U2-6003 is never listed.
                Assert.Null(h.Unit("U2-6003"));
            }
        }
    }
}
