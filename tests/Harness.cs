/*
 * Builds a UnitWorld from a text description for each test, with a DASFactory beside it, and
 * counts the factory's arrival, removal and failure events; Dispose takes both down. Each harness
 * takes its own loopback address, which replaces {host} in the description, so the same ports
 * named in different descriptions sit on different addresses. Tests poll the factory's list
 * through WaitFor and WaitForUnit rather than waiting on events, and the assembly runs its tests
 * one at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using RALMEDEX.DASLib.Connection.USBFramework;
using RALMEDEX.DASLib.Service;
using RALMEDEX.StandIns;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RALMEDEX.DASLib.DASFactory.Tests
{
    /// <summary>
    /// A factory beside a world of stand-in units, with counts of the factory's events.
    /// </summary>
    internal sealed class Harness : IDisposable
    {
        private static int _lastHost = 9;

        public readonly string Host = "127.0.0." + Interlocked.Increment(ref _lastHost);
        public readonly UnitWorld World;
        public DASFactory Factory;
        public int Arrived, Removed, Failed;

        static Harness()
        {
            // Runs once per process, before the first harness is built; every harness then shares
            // one freshly named temp folder for UsbBus.
            UsbBus.Folder = Path.Combine(Path.GetTempPath(), "daslib-test-bus-" + Guid.NewGuid());
        }

        /// <param name="description">the units; "{host}" stands for this harness's own loopback address</param>
        /// <param name="withFactory">build a factory without USB and without taking ownership</param>
        public Harness(string description, bool utilityMode = false, bool withFactory = true)
        {
            // If Start throws, the constructor throws too and no factory is built.
            World = UnitWorld.Start(description.Replace("{host}", Host));
            if (withFactory)
            {
                Use(new DASFactory(utilityMode, Path.GetTempPath(), false, false));
            }
        }

        public void Use(DASFactory factory)
        {
            Factory = factory;
            // One handler serves all three events, and Count sorts by the result in the event
            // args, not by which event fired.
            Factory.DeviceArrived += Count;
            Factory.DeviceRemoved += Count;
            Factory.DeviceFailed += Count;
        }

        public void Count(object sender, DASFactoryEventArgs e)
        {
            switch (e.Result)
            {
                case Communication.CommunicationResult.ErrorNone: Interlocked.Increment(ref Arrived); break;
                case Communication.CommunicationResult.FaultRemoved: Interlocked.Increment(ref Removed); break;
                // Every result other than ErrorNone and FaultRemoved counts as a failure. The
                // increments are atomic, so handlers running on other threads cannot lose counts.
                default: Interlocked.Increment(ref Failed); break;
            }
        }

        public void ListenToDistributor()
        {
            Factory.SliceDBHostNames = new[] { Host };
        }

        public List<string> Serials()
        {
            return Factory.GetDASList().Select(das => das.SerialNumber).ToList();
        }

        public IDASCommunication Unit(string serial)
        {
            return Factory.GetDASList().FirstOrDefault(das => das.SerialNumber == serial);
        }

        public IDASCommunication WaitForUnit(string serial)
        {
            Assert.True(WaitFor(() => Unit(serial) != null), serial + " was not listed; listed: " + string.Join(", ", Serials()));
            return Unit(serial);
        }

        /// <summary>
        /// The condition is checked before each 100 ms sleep, so it runs at least once and a true
        /// result returns at once. False comes only after the deadline, which for 30 s is about 300
        /// polls.
        /// </summary>
        public static bool WaitFor(Func<bool> condition, int seconds = 30)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > end)
                {
                    return false;
                }
                Thread.Sleep(100);
            }
            return true;
        }

        public void Dispose()
        {
            // Factory is still null when the harness was built with withFactory false and Use was
            // never called.
            Factory?.Dispose();
            World.Dispose();
        }
    }
}
