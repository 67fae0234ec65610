using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using NUnit.Framework;

namespace MCV_PC_Tool_Test
{
  /// <summary>The MCV device stand-in on a pty, started through socat as a user would start it.</summary>
  public sealed class StandIn : IDisposable
  {
    // a range of link names of its own for each test process, so test runs side by side don't meet
    static int next = 100 + Process.GetCurrentProcess().Id % 40 * 20;
    readonly Process socat;
    public readonly string Port;

    public StandIn(string arguments)
    {
      do
        Port = "/dev/ttyUSB" + Interlocked.Increment(ref next);
      while (File.Exists(Port));
      var exe = Path.Combine(TestContext.CurrentContext.TestDirectory, "MCVDevice.exe");
      // A stale link left by an earlier run would get in the way of socat's link.
      File.Delete(Port);
      // raw with echo=0 passes the Modbus bytes unchanged and without echo.
      socat = Process.Start(new ProcessStartInfo("socat", string.Format("pty,raw,echo=0,link={0} EXEC:\"mono {1}\"", Port, (exe + " --port " + Port + " " + arguments).Trim()))
      {
        UseShellExecute = false
      });
      // This waits up to 5 s (100 × 50 ms) for socat to create the link.
      for (int i = 0; i < 100 && !File.Exists(Port); i++)
        Thread.Sleep(50);
      Assert.IsTrue(File.Exists(Port), "socat did not make " + Port);
      Thread.Sleep(300);
    }

    public void Dispose()
    {
      // SIGTERM lets socat end the stand-in and remove the link
      Process.Start("kill", socat.Id.ToString()).WaitForExit();
      // The wait is capped at 5 s so a stuck socat cannot hang the test run.
      socat.WaitForExit(5000);
    }
  }
}
