// Part of the stand-in for the MCV controller (a device that can't be had here),
// used by tests and by hand through socat.
// Logging: stderr only (stdout is the serial line), off unless --verbose.
using System;
using System.Text;

namespace MCVDevice
{
    internal static class Log
    {
        public static bool Enabled;

        public static void Line(string text)
        {
            if (!Enabled)
                return;
            Console.Error.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " " + text);
        }

        public static string Hex(byte[] data, int offset, int count)
        {
            var sb = new StringBuilder(count * 3);
            for (int i = 0; i < count; i++)
            {
                if (i > 0) sb.Append(' ');
                sb.Append(data[offset + i].ToString("X2"));
            }
            return sb.ToString();
        }
    }
}
