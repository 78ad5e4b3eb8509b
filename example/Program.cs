/*
 * Prints where SimConnect.dll was loaded from, then connects one client and polls it up to five
 * times, printing each snapshot with the simulator name. It exits with 1 when no simulator
 * answers, and stops early once the client reports it lost the connection.
 */
using System;
using System.Threading;

namespace BellaTra
{
    /// <summary>The calling program's part: load the DLL, connect, poll five frames once a second.</summary>
    public static class Program
    {
        public static int Main()
        {
            Console.WriteLine("SimConnect.dll: " + (SimConnectClient.EnsureDllLoaded() ?? "not found"));
            using (SimConnectClient client = new SimConnectClient()) {
                if (!client.TryConnect()) {
                    Console.WriteLine("No simulator is running.");
                    return 1;
                }
                for (int i = 0; i < 5; i++) {
                    // Sleeping only between polls makes the first reading immediate, so five polls
                    // span about four seconds.
                    if (i > 0) Thread.Sleep(1000);
                    if (client.Poll(out SimSnapshot s))
                        Console.WriteLine($"{client.SimulatorName}: lat {s.Lat} lon {s.Lon} alt {s.AltitudeFt} ft, " +
                            $"ground speed {s.GroundSpeedKts} kt, heading {s.HeadingTrue}, vertical speed {s.VerticalSpeedFpm} fpm, on ground {s.OnGround}");
                    if (!client.IsConnected) {
                        Console.WriteLine("The simulator quit.");
                        break;
                    }
                }
            }
            return 0;
        }
    }
}
