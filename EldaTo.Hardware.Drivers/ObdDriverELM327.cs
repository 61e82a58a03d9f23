/*
 * Drives an ELM327 OBD-II adapter over a serial port from one background thread. Enable starts
 * run, which probes ports with ATZ, configures the adapter, then loops connect and poll until
 * Disable sets stop. A failed data request raises InvalidDataException, which drops back to
 * Detected to reconnect, while any other exception ends the thread and reports Disconnected.
 * ReadDTCs and EraseDTCs only set flags that poll picks up between readings, so all port traffic
 * stays on the worker. Each result is stored in a property before its event is raised through
 * invoke.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;

namespace EldaTo.Hardware.Drivers
{
    public delegate void TestEventHandler(object sender, TestEventArgs e);

    public class TestEventArgs : EventArgs
    {
        public TestEventArgs(string message) { Message = message; }

        public string Message { get; private set; }
    }

    // Port traffic runs on one worker thread; events come through the creator's SynchronizationContext.
    public class ObdDriverELM327
    {
        public enum States { Disconnected, Detected, Connected }

        public event TestEventHandler DebugLog;
        public event EventHandler StatusChanged;
        public event EventHandler RpmTmpChanged;
        public event EventHandler DTCsReaded;

        public States State { get; private set; }
        public string Version { get; private set; }
        public int ProtocolNumber { get; private set; }
        public string Protocol { get; private set; }
        public int Rpm { get; private set; }
        public int Tmp { get; private set; }
        public double Frequency { get; private set; }
        public List<string> DTCs { get; private set; } = new List<string>();
        public bool MIL { get; private set; }
        public string DiagSupport { get; private set; }
        public string DiagStatus { get; private set; }

        /// <summary>
        /// Captured when the driver is constructed, so events go to the creating thread's context,
        /// or run on the worker if that thread had none.
        /// </summary>
        SynchronizationContext context = SynchronizationContext.Current;
        SerialPort port;
        /// <summary>
        /// busy stays true from Enable until run has closed the port, so a second Enable while a
        /// worker is alive is ignored; the other flags are written by callers and read by the
        /// worker.
        /// </summary>
        volatile bool busy, stop, readDTCs, eraseDTCs;

        public void Enable(string port)
        {
            if (busy) return;
            busy = true;
            stop = false;
            new Thread(() => run(port)) { IsBackground = true }.Start();
        }

        public void Disable()
        {
            stop = true;
        }

        public void ReadDTCs()
        {
            if (State == States.Connected) readDTCs = true; else log("ReadDTCs: not connected");
        }

        public void EraseDTCs()
        {
            if (State == States.Connected) eraseDTCs = true; else log("EraseDTCs: not connected");
        }

        void run(string name)
        {
            try
            {
                // "AUTO" tries every port the system lists; any other name is tried alone.
                foreach (string s in name == "AUTO" ? SerialPort.GetPortNames() : new[] { name })
                {
                    try
                    {
                        port = new SerialPort(s, 38400) { ReadTimeout = 5000 };
                        port.Open();
                        Version = send("ATZ").FirstOrDefault(l => l.StartsWith("ELM327"));
                        // Breaking leaves port open and non-null; each failed candidate is closed,
                        // which resets port to null for the check below.
                        if (Version != null) break;
                        log("No ELM327 on " + s);
                    }
                    catch (Exception ex)
                    {
                        log(s + ": " + ex.Message);
                    }
                    close();
                }
                // Goes to the outer catch, so it is only logged before Disconnected is reported.
                if (port == null) throw new IOException("No ELM327 adapter found");
                // Echo off, linefeeds off, automatic protocol search.
                foreach (string c in new[] { "ATE0", "ATL0", "ATSP0" }) send(c);
                setState(States.Detected);

                // Only InvalidDataException is caught here; a read timeout or a parse error leaves
                // the loop and stops the thread.
                while (!stop)
                {
                    try
                    {
                        connect();
                        poll();
                    }
                    catch (InvalidDataException ex)
                    {
                        log(ex.Message);
                        setState(States.Detected);
                    }
                }
            }
            catch (Exception ex)
            {
                log(ex.Message);
            }
            close();
            busy = false;
            setState(States.Disconnected);
        }

        void connect()
        {
            // Retries each second until the car answers mode 01 PID 00; on stop it returns without
            // Connected, and poll then exits at once.
            while (!send("0100").Any(l => l.StartsWith("41 00")))
            {
                log("The car does not answer yet");
                Thread.Sleep(1000);
                if (stop) return;
            }
            string dpn = send("ATDPN").Last();
            // The last hex digit of the ATDPN reply is the protocol number, so "A6" gives 6; read
            // uses it to pick the DTC layout.
            ProtocolNumber = Convert.ToInt32(dpn.Substring(dpn.Length - 1), 16);
            Protocol = send("ATDP").Last();
            setState(States.Connected);
        }

        void poll()
        {
            int pairs = 0;
            var watch = Stopwatch.StartNew();
            while (!stop)
            {
                // Each flag is cleared before its request, so a request set while that request
                // runs is served on the next pass rather than lost.
                if (eraseDTCs)
                {
                    eraseDTCs = false;
                    send("04");
                }
                if (readDTCs)
                {
                    readDTCs = false;
                    read();
                }

                byte[] r = data("010C", "41 0C"), t = data("0105", "41 05");
                // Bytes 0x27 0x10 give (39*256+16)/4 = 2500 rpm, and a temperature byte of 0x7D
                // gives 125-40 = 85.
                Rpm = (r[0] * 256 + r[1]) / 4;
                Tmp = t[0] - 40;
                raise(RpmTmpChanged);

                pairs++;
                // Frequency is reading pairs per second over at least one second, e.g. 12 pairs in
                // 1000 ms gives 12.0.
                if (watch.ElapsedMilliseconds >= 1000)
                {
                    Frequency = Math.Round(pairs * 1000.0 / watch.ElapsedMilliseconds, 1);
                    pairs = 0;
                    watch.Restart();
                }
            }
        }

        void read()
        {
            byte[] d = data("0101", "41 01");
            // Bit 7 of A is the MIL; the low three bits of B plus C give support, bits 4 to 6 of B
            // plus D give status.
            MIL = (d[0] & 0x80) != 0;
            DiagSupport = bits(d[1] & 7, 3) + " " + bits(d[2], 8);
            DiagStatus = bits(d[1] >> 4 & 7, 3) + " " + bits(d[3], 8);

            // CAN: 43, count, pairs (maybe in frames "0: ..."); else lines of 43 and three pairs.
            var b = new List<byte>();
            // Lines of three characters or fewer are dropped; text after a frame index like "0:"
            // is kept, and lines without a colon are taken whole because IndexOf returns -1.
            foreach (string l in send("03").Where(l => l.Length > 3))
            {
                byte[] x = bytes(l.Substring(l.IndexOf(':') + 1));
                b.AddRange(ProtocolNumber >= 6 ? x : x.Skip(1));
            }
            var dtcs = new List<string>();
            // On CAN, b[0] is 43 and b[1] the code count, so only that many pairs are read;
            // otherwise every pair counts and all-zero pairs are skipped as padding.
            int first = ProtocolNumber >= 6 ? 2 : 0, end = ProtocolNumber >= 6 ? 2 + b[1] * 2 : b.Count;
            // Top two bits pick the letter, bits 4-5 the digit, the last 12 bits three hex digits:
            // 0x42 0x15 gives C0215.
            for (int i = first; i + 1 < end; i += 2)
                if (b[i] != 0 || b[i + 1] != 0)
                    dtcs.Add("PCBU"[b[i] >> 6] + (b[i] >> 4 & 3).ToString() + (((b[i] & 15) << 8) | b[i + 1]).ToString("X3"));
            DTCs = dtcs;
            raise(DTCsReaded);
        }

        byte[] data(string command, string prefix)
        {
            string answer = send(command).FirstOrDefault(l => l.StartsWith(prefix));
            // Caught in run, which returns to Detected and reconnects.
            if (answer == null) throw new InvalidDataException(command + ": unexpected answer, connecting again");
            return bytes(answer.Substring(prefix.Length));
        }

        static byte[] bytes(string hex)
        {
            // Convert.ToByte throws FormatException on a non-hex token, which run does not treat
            // as InvalidDataException.
            return hex.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(h => Convert.ToByte(h, 16)).ToArray();
        }

        static string bits(int value, int count)
        {
            return Convert.ToString(value, 2).PadLeft(count, '0');
        }

        List<string> send(string command)
        {
            log("-> " + command);
            // Discarding stale input keeps a late reply from being read as this command's answer;
            // ReadTo waits for the ">" prompt or throws TimeoutException after 5 s, and the echoed
            // command is filtered out while echo is still on before ATE0.
            port.DiscardInBuffer();
            port.Write(command + "\r");
            var lines = port.ReadTo(">").Split('\r', '\n').Select(l => l.Trim()).Where(l => l != "" && l != command).ToList();
            log("<- " + string.Join("\r\n", lines));
            return lines;
        }

        void close()
        {
            if (port != null) port.Close();
            // A null port is what run checks to decide that no adapter was found.
            port = null;
        }

        void setState(States state)
        {
            State = state;
            // Frequency only means something while polling, so it is zeroed in every other state.
            if (state != States.Connected) Frequency = 0;
            raise(StatusChanged);
        }

        void raise(EventHandler handler)
        {
            // The handler is the delegate value passed at the call, so subscribers are read when
            // the event fires.
            invoke(() => handler?.Invoke(this, EventArgs.Empty));
        }

        void log(string message)
        {
            invoke(() => DebugLog?.Invoke(this, new TestEventArgs(message)));
        }

        void invoke(Action action)
        {
            // Send waits for the handler to finish on the context, so handlers see values before
            // the next poll changes them.
            if (context != null) context.Send(_ => action(), null); else action();
        }
    }
}
