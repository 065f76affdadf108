/*
 * Lists the recorders that a factory finds and reprints the list whenever a unit arrives, is
 * removed or a refresh finishes. Main starts the factory with three handlers and waits for its
 * initialization. It then refreshes once and optionally sets the host lists from the arguments.
 * After that, each input line refreshes again until q or end of input, when every unit is detached
 * and the factory disposed. Every notification prints under one lock.
 */
using System;
using System.Linq;
using System.Threading;
using RALMEDEX.DASLib.Communication;
using RALMEDEX.DASLib.Service;
using Factory = RALMEDEX.DASLib.DASFactory.DASFactory;

/// <summary>
/// Lists the recorders a factory finds, as a caller would: Example [distributor-host|-] [tdas-host[:port] ...]
/// Enter refreshes, q detaches every unit and quits.
/// </summary>
internal static class Program
{
    /// <summary>
    /// Shared by Main and the print handlers, which read its sorted unit list from whatever thread
    /// raises them.
    /// </summary>
    private static Factory _factory;
    private static readonly object PrintLock = new object();

    private static void Main(string[] args)
    {
        _factory = new Factory(false, true,
            (sender, e) => Changed("arrived"),
            (sender, e) => Changed("removed"),
            (sender, e) => Console.WriteLine("a unit failed to answer"));
        // Polls every 50 ms with no upper limit, so Main stays here until the factory reports
        // InitComplete.
        while (!_factory.InitComplete)
        {
            Thread.Sleep(50);
        }
        // The library scans USB only on Refresh or on a plug event: this lists the units plugged at start.
        Refresh();
        // A "-" skips the distributor host and still lets later arguments name TDAS hosts:
        // "Example - hostA:9000" sets only TDASHostNames to ["hostA:9000"].
        if (args.Length > 0 && args[0] != "-")
        {
            _factory.SliceDBHostNames = new[] { args[0] };
        }
        if (args.Length > 1)
        {
            _factory.TDASHostNames = args.Skip(1).ToArray();
        }
        Console.WriteLine("Enter refreshes, q quits.");
        string line;
        // A null from ReadLine (end of input) ends the loop as q does; the line is trimmed, so " q
        // " also quits, and any other line, empty included, refreshes.
        while ((line = Console.ReadLine()) != null && line.Trim() != "q")
        {
            Refresh();
        }
        _factory.DetachAllDevices();
        _factory.Dispose();
        Environment.Exit(0);
    }

    private static void Refresh()
    {
        try
        {
            // BusyException is caught so that pressing Enter during a running refresh only prints
            // a note instead of ending the program.
            _factory.Refresh(() => Changed("refreshed"));
        }
        catch (BusyException)
        {
            Console.WriteLine("a refresh is still running");
        }
    }

    private static void Changed(string what)
    {
        // The handlers and the refresh callback print through this lock, so two listings never
        // interleave.
        lock (PrintLock)
        {
            Print(what);
        }
    }

    private static void Print(string what)
    {
        Console.WriteLine(what + "; units now:");
        foreach (IDASCommunication das in _factory.GetSortedDASList())
        {
            // DASCommunication implements both interfaces, so this cast holds for the units built
            // on it.
            var comm = (ICommunication)das;
            Console.WriteLine("  {0} {1} firmware {2} at {3}{4}", das.SerialNumber, das.GetType().Name, comm.FirmwareVersion,
                comm.ConnectString, das.DASInfo.CalibrationDate.HasValue ? " calibrated " + das.DASInfo.CalibrationDate.Value.ToString("yyyy-MM-dd") : "");
            // A null Modules array is printed as no modules.
            foreach (InfoResult.Module module in das.DASInfo.Modules ?? new InfoResult.Module[0])
            {
                Console.WriteLine("    module {0} {1} firmware {2}", module.SerialNumber, module.TypeOfModule, module.FirmwareVersion);
            }
        }
    }
}
