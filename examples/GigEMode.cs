/*
 * Opens the first listed camera at the given IP, with a 64 x 48 size set before Open. It starts a
 * grab of the requested frame count, reads each frame into a buffer of one byte per pixel and
 * prints an Adler-32 checksum of it. The finally block closes the camera on every path after Open,
 * including the early return.
 */
using System;
using Welvaren.GEV;

namespace Welvaren.Examples
{
    /// <summary>
    /// gige [IP [FRAMES]]: lists the GigE cameras, opens the first one at IP (127.0.0.2 unless
    /// given), grabs FRAMES frames of 64 x 48 (5 unless given) and prints them, then closes it.
    /// </summary>
    static class GigEMode
    {
        public static int Run(string[] args)
        {
            string ip = args.Length > 0 ? args[0] : "127.0.0.2";
            // A non-numeric FRAMES throws from int.Parse before any camera is touched.
            int frames = args.Length > 1 ? int.Parse(args[1]) : 5;

            string[] macs = Camera.ListDevices();
            Console.WriteLine("cameras: {0}", macs.Length == 0 ? "none" : string.Join(", ", macs));
            if (macs.Length == 0)
            {
                return 1;
            }

            var camera = new Camera(macs[0], ip);
            camera.Width = 64;
            camera.Height = 48;
            camera.Open();
            Console.WriteLine("opened {0} at {1}", macs[0], camera.IP);
            try
            {
                var buffer = new byte[camera.Width * camera.Height];
                camera.StartGrab(frames);
                for (int i = 0; i < frames; i++)
                {
                    int id = camera.QueryFrame(buffer, 5000);
                    // A negative id means no frame arrived within the 5000 ms given.
                    if (id < 0)
                    {
                        Console.WriteLine("no frame within 5 s");
                        return 1;
                    }
                    // Adler-32 of the frame bytes.
                    uint a = 1, b = 0;
                    foreach (byte value in buffer)
                    {
                        // 65521 is the Adler-32 modulus: for the bytes 1 and 2, a goes 2 then 4
                        // and b goes 2 then 6, so the checksum is 0x00060004.
                        a = (a + value) % 65521;
                        b = (b + a) % 65521;
                    }
                    Console.WriteLine("frame {0}: {1} x {2}, {3} bytes, adler32 {4:x8}", id, camera.Width, camera.Height, buffer.Length, (b << 16) | a);
                }
                camera.StopGrab(false);
            }
            finally
            {
                camera.Close();
                Console.WriteLine("closed");
            }
            return 0;
        }
    }
}
