// STAND-IN program for recorder hardware this machine lacks: serves the units of a description file and reads typed commands.
using System;
using System.IO;

namespace RALMEDEX.StandIns
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: mono Units.exe <description file>");
                return 2;
            }
            using (UnitWorld world = UnitWorld.Start(File.ReadAllText(args[0])))
            {
                Console.WriteLine(world.Summary());
                Console.WriteLine("commands: announce|withdraw|plug|unplug|drop|down|up <serial>, send <host> <text>, "
                    + "distributor stop|start <host>, list, quit");
                string line;
                while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
                {
                    if (line.Trim().Length > 0) world.Execute(line);
                }
            }
            return 0;
        }
    }
}
