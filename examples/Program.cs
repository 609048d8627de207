using System;
using System.Linq;

namespace Welvaren.Examples
{
    /// <summary>
    /// One example program, one mode per part: Welvaren.Examples.exe MODE [ARGS...]
    /// </summary>
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            string mode = args.Length > 0 ? args[0] : "";
            string[] rest = args.Skip(1).ToArray();
            switch (mode)
            {
                case "laser":
                    return LaserMarkingMode.Run(rest);
                case "gige":
                    return GigEMode.Run(rest);
                case "sensor":
                    return SensorMode.Run(rest);
                case "view":
                    return ViewMode.Run(rest);
                default:
                    Console.WriteLine("usage: Welvaren.Examples.exe laser JOBFILE");
                    Console.WriteLine("       Welvaren.Examples.exe gige [IP [FRAMES]]");
                    Console.WriteLine("       Welvaren.Examples.exe sensor [FRAMES]");
                    Console.WriteLine("       Welvaren.Examples.exe view [SECONDS]");
                    return 2;
            }
        }
    }
}
