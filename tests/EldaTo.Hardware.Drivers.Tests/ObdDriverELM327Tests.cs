/*
 * Runs the driver against a python script, elm327.py, that serves a simulated adapter at a unique
 * temp path passed as the port name. Each test starts the script with options for readings, codes
 * or protocol, waits for its first output line, enables the driver and waits up to 20 s for
 * Connected. Events are recorded in concurrent queues because they may arrive on the driver's
 * worker thread. Dispose stops the driver, kills the script and deletes the link.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;
using States = EldaTo.Hardware.Drivers.ObdDriverELM327.States;

namespace EldaTo.Hardware.Drivers.Tests
{
    public class ObdDriverELM327Tests : IDisposable
    {
        string link = Path.Combine(Path.GetTempPath(), "ttyOBD" + Guid.NewGuid().ToString("N"));
        Process adapter;
        ObdDriverELM327 drv = new ObdDriverELM327();
        ConcurrentQueue<string> log = new ConcurrentQueue<string>();
        ConcurrentQueue<States> states = new ConcurrentQueue<States>();
        int dtcsReaded;

        public ObdDriverELM327Tests()
        {
            drv.DebugLog += (s, e) => log.Enqueue(e.Message);
            // Records the state at the moment each StatusChanged is handled, giving the order of
            // transitions.
            drv.StatusChanged += (s, e) => states.Enqueue(drv.State);
            drv.DTCsReaded += (s, e) => dtcsReaded++;
        }

        public void Dispose()
        {
            drv.Disable();
            if (adapter != null) { adapter.Kill(); adapter.WaitForExit(); }
            File.Delete(link);
        }

        void connect(string options)
        {
            adapter = Process.Start(new ProcessStartInfo("python3", Path.Combine(AppContext.BaseDirectory, "elm327.py") + " " + link + " " + options) { RedirectStandardOutput = true });
            // Blocks until the script prints a line, before the driver tries to open the link.
            adapter.StandardOutput.ReadLine();
            drv.Enable(link);
            waitFor(() => drv.State == States.Connected);
        }

        static void waitFor(Func<bool> condition)
        {
            Assert.True(SpinWait.SpinUntil(condition, 20000));
        }

        [Fact]
        public void ConnectShowsAdapterAndLiveReadings()
        {
            connect("--rpm 2500 --temp 85");
            waitFor(() => drv.Frequency > 0);

            // Only Detected then Connected, so no reconnect happened while polling.
            Assert.Equal(new[] { States.Detected, States.Connected }, states);
            Assert.Equal(("ELM327 v1.5", 6, "AUTO, ISO 15765-4 (CAN 11/500)", 2500, 85), (drv.Version, drv.ProtocolNumber, drv.Protocol, drv.Rpm, drv.Tmp));
            Assert.Contains("-> ATZ", log);
            Assert.Contains("-> 010C", log);
        }

        [Fact]
        public void ReadAndEraseDTCsOnCan()
        {
            connect("--dtc P0133 --dtc C0215 --dtc U0123");
            drv.ReadDTCs();
            waitFor(() => dtcsReaded == 1);

            Assert.Equal(new[] { "P0133", "C0215", "U0123" }, drv.DTCs);
            Assert.True(drv.MIL);
            // Each string is three bits of B, a space, then eight bits of C or D.
            Assert.Equal("111 01100101", drv.DiagSupport);
            Assert.Equal("001 00100001", drv.DiagStatus);

            drv.EraseDTCs();
            // "<- 44" is the logged reply to mode 04, showing the erase ran before the next read
            // is requested.
            waitFor(() => log.Contains("<- 44"));
            drv.ReadDTCs();
            waitFor(() => dtcsReaded == 2);

            Assert.Empty(drv.DTCs);
            Assert.False(drv.MIL);
        }

        [Fact]
        public void ReadDTCsOnIso9141()
        {
            // Protocol 3 takes the non-CAN path, which strips the leading 43 from every line and
            // reads all pairs.
            connect("--protocol 3 --dtc P0133 --dtc C0215 --dtc B0100 --dtc U0123");
            drv.ReadDTCs();
            waitFor(() => dtcsReaded == 1);

            Assert.Equal(3, drv.ProtocolNumber);
            Assert.Equal(new[] { "P0133", "C0215", "B0100", "U0123" }, drv.DTCs);
        }

        [Fact]
        public void DisconnectAndConnectAgain()
        {
            connect("");
            drv.Disable();
            // Detected, Connected, Disconnected; Enable below works again because busy was cleared
            // before Disconnected was raised.
            waitFor(() => states.Count == 3);

            Assert.Equal(States.Disconnected, states.Last());
            drv.Enable(link);
            waitFor(() => drv.State == States.Connected);
        }

        [Fact]
        public void EnableFailsOnEmptyOrMissingPort()
        {
            // Neither port can open: "" fails at once and the link does not exist before a script
            // runs, so each pass logs "port: error", reports no adapter and adds only
            // Disconnected.
            foreach (string port in new[] { "", link })
            {
                int count = states.Count;
                drv.Enable(port);
                waitFor(() => states.Count == count + 1);

                Assert.Equal(States.Disconnected, drv.State);
                Assert.Contains(log, m => m.StartsWith(port + ": "));
                Assert.Contains("No ELM327 adapter found", log);
            }
        }
    }
}
