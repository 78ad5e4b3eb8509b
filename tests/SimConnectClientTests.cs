/*
 * Tests SimConnectClient against a simulator driven by a state file: the file's key=value lines
 * set the reported fields, and the simulator runs only while the file exists. The tests check
 * where the DLL loads from, that every snapshot field is read, that a later change is seen, and
 * that connecting fails or drops when the file is missing.
 */
using System;
using System.IO;
using System.Threading;
using Xunit;

namespace BellaTra
{
    // One class: the stand-in's state file and the loaded DLL path are process-wide.
    public class SimConnectClientTests
    {
        // The file SIMCONNECT_STANDIN names (test.runsettings); the stand-in simulator runs while it exists.
        const string StateFile = "standin-state.txt";

        /// <summary>
        /// Every field is fixed except SIM ON GROUND. The read test expects 0 to read back as
        /// OnGround false and 1 as true.
        /// </summary>
        static void WriteState(double onGround) => File.WriteAllText(StateFile,
            "PLANE LATITUDE=47.25\nPLANE LONGITUDE=-122.5\nPLANE ALTITUDE=3500\nGROUND VELOCITY=142\n" +
            $"PLANE HEADING DEGREES TRUE=164\nVERTICAL SPEED=-500\nSIM ON GROUND={onGround}\n");

        [Fact]
        public void EnsureDllLoaded_FindsTheDllBesideTheProgram()
        {
            Assert.Equal(Path.Combine(AppContext.BaseDirectory, "SimConnect.dll"), SimConnectClient.EnsureDllLoaded());
        }

        [Fact]
        public void Poll_ReadsEveryFieldAndTheSimulatorName()
        {
            WriteState(0);
            try {
                using (SimConnectClient client = new SimConnectClient()) {
                    Assert.True(client.TryConnect());
                    Assert.True(client.Poll(out SimSnapshot s));
                    Assert.Equal("SimConnect stand-in", client.SimulatorName);
                    Assert.Equal((47.25, -122.5, 3500d, 142d, 164d, -500d, false),
                        (s.Lat, s.Lon, s.AltitudeFt, s.GroundSpeedKts, s.HeadingTrue, s.VerticalSpeedFpm, s.OnGround));
                    WriteState(1);
                    // The pause of over a second lets the rewritten state reach the next Poll.
                    Thread.Sleep(1100);
                    Assert.True(client.Poll(out s));
                    Assert.True(s.OnGround);
                }
            } finally { File.Delete(StateFile); }
        }

        [Fact]
        public void OfflineAndQuit_LeaveTheClientDisconnected()
        {
            // Clears any leftover file so that the simulator starts offline.
            File.Delete(StateFile);
            using (SimConnectClient client = new SimConnectClient()) {
                Assert.False(client.TryConnect());
                Assert.False(client.Poll(out _));
                WriteState(1);
                Assert.True(client.TryConnect());
                // Deleting the file mid-session must make the next Poll fail and drop the
                // connection.
                File.Delete(StateFile);
                Assert.False(client.Poll(out _));
                Assert.False(client.IsConnected);
                // Calling Disconnect on a client that is already disconnected must leave it
                // disconnected.
                client.Disconnect();
                Assert.False(client.IsConnected);
            }
        }
    }
}
