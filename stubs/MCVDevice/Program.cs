// Part of the stand-in for the MCV controller (a device that can't be had here),
// used by tests and by hand through socat.
// Entry point: arguments, the stdin reader thread, the request loop (frame splitting, the
// tty's line settings; addressing and the rest in Device) and the replies on stdout.
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace MCVDevice
{
    internal static class Program
    {
        /// <summary>A partial request that gets no more bytes for this long is given up byte by byte.</summary>
        private const int StaleMilliseconds = 100;

        private static readonly object gate = new object();
        private static readonly FrameSplitter splitter = new FrameSplitter();
        private static readonly Stopwatch clock = Stopwatch.StartNew();
        private static long lastArrivalMs;
        private static bool endOfInput;

        private static int Main(string[] args)
        {
            Options o;
            try
            {
                o = Options.Parse(args);
            }
            catch (ArgumentException e)
            {
                Console.Error.WriteLine("MCVDevice: " + e.Message);
                Console.Error.WriteLine(Options.Usage);
                return 2;
            }
            if (o.Help)
            {
                Console.Error.WriteLine(Options.Usage);
                return 0;
            }
            Log.Enabled = o.Verbose;

            Device device;
            try
            {
                device = new Device(o);
            }
            catch (ArgumentException e)
            {
                Console.Error.WriteLine("MCVDevice: " + e.Message);
                return 2;
            }
            Log.Line(string.Format("MCV stand-in: version {0}, ID {1}, maps {2} coils / {3} state bits / {4} holding / {5} input, {6}",
                (ushort)device.Registers.Version, device.Registers.ModbusId, device.Registers.Coils.Length,
                device.Registers.StateBits.Length, device.Registers.Holding.Length, device.Registers.Input.Length,
                o.Port == null ? "answering on any line settings" : "checking line settings of " + o.Port + ": " + device.Comm.Describe()));

            TtyProbe tty = o.Port != null ? new TtyProbe(o.Port) : null;
            Stream stdin = Console.OpenStandardInput();
            Stream stdout = Console.OpenStandardOutput();

            var reader = new Thread(() => ReadInput(stdin)) { IsBackground = true, Name = "stdin" };
            reader.Start();

            var frame = new byte[FrameSplitter.MaxFrame + 16];
            var reply = new Reply();
            while (true)
            {
                int length;
                lock (gate)
                {
                    while (true)
                    {
                        length = splitter.TryTake(frame);
                        if (length > 0)
                            break;
                        if (endOfInput)
                        {
                            Log.Line("end of input");
                            return 0;
                        }
                        // Here a partial request is only given up after 100 ms with no new bytes,
                        // and then one byte at a time. Modbus RTU instead ends a frame at a silent
                        // gap of 3.5 character times.
                        if (splitter.Buffered > 0 && clock.ElapsedMilliseconds - lastArrivalMs >= StaleMilliseconds)
                        {
                            Log.Line("stale partial request, dropping one byte");
                            splitter.DropOne();
                            continue;
                        }
                        Monitor.Wait(gate, StaleMilliseconds);
                    }
                }

                if (Log.Enabled) Log.Line("rx " + Log.Hex(frame, 0, length));

                byte id = frame[0];
                LineSettings? line = null;
                if (tty != null && (id == 0 || id == device.Registers.ModbusId || id == Bootloader.BootloaderId))
                {
                    LineSettings l;
                    if (tty.TryRead(out l))
                        line = l;
                    // if the tty cannot be read (not there any more), answer as without --port
                }

                device.Handle(frame, length, line, reply);   // addressing, line settings, bootloaders
                if (id == 0 || reply.Length == 0)
                    continue;   // broadcast: carried out, not answered
                if (Log.Enabled) Log.Line("tx " + Log.Hex(reply.Buffer, 0, reply.Length));
                try
                {
                    stdout.Write(reply.Buffer, 0, reply.Length);
                    stdout.Flush();
                }
                catch (IOException e)
                {
                    Log.Line("stdout closed: " + e.Message);
                    return 0;
                }
            }
        }

        private static void ReadInput(Stream stdin)
        {
            var chunk = new byte[512];
            try
            {
                while (true)
                {
                    int n = stdin.Read(chunk, 0, chunk.Length);
                    if (n <= 0)
                        break;
                    lock (gate)
                    {
                        splitter.Append(chunk, n);
                        lastArrivalMs = clock.ElapsedMilliseconds;
                        Monitor.Pulse(gate);
                    }
                }
            }
            catch (IOException e)
            {
                Log.Line("stdin: " + e.Message);
            }
            lock (gate)
            {
                endOfInput = true;
                Monitor.Pulse(gate);
            }
        }
    }
}
