/*
 * Uses the shared AWXLaserMarkingUC.Current instance. It exits with 2 on missing arguments, with 1
 * when the job fails to load and with 0 otherwise, whatever the marking returns.
 */
using System;
using Welvaren.LaserMarkingProject;

namespace Welvaren.Examples
{
    /// <summary>
    /// Loads a job file, changes a text, counts the text entities and marks with a timeout.
    /// </summary>
    static class LaserMarkingMode
    {
        public static int Run(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("usage: Welvaren.Examples.exe laser JOBFILE [NAME TEXT]");
                return 2;
            }
            // NAME and TEXT take effect only together: given just JOBFILE X, X is ignored and name
            // SN with the current time as text is used.
            string name = args.Length > 2 ? args[1] : "SN";
            string text = args.Length > 2 ? args[2] : DateTime.Now.ToString("yyyyMMddHHmmss");
            AWXLaserMarkingUC laser = AWXLaserMarkingUC.Current;
            Console.WriteLine("IsRunning: " + laser.IsRunning());
            bool loaded = laser.LoadJob(args[0]);
            Console.WriteLine("LoadJob " + args[0] + ": " + loaded);
            if (!loaded)
            {
                return 1;
            }
            Console.WriteLine("ChanageContext " + name + " -> " + text + ": " + laser.ChanageContext(name, text));
            Console.WriteLine("Text entities: " + laser.GetCountEntity());
            Console.WriteLine("StartLaserMarking(5 s): " + laser.StartLaserMarking(5.0));
            return 0;
        }
    }
}
