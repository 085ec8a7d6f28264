/*
 * Configures one ProcessManager for child.sh, prints every event it raises, then drives it through
 * Start, Restart and Stop from the main thread. The RestartDelayEnd handler sets an
 * AutoResetEvent, and the main thread waits on it before each next step. Each wait is capped at 15
 * seconds, so the demo moves on even if no restart is reported.
 */
using System;
using System.IO;
using System.Threading;
using SolneDor.ServerExtensionProcessController;

// Keeps child.sh running: it exits, the intermission runs, it comes back after the delay; then
// Restart and Stop. The one argument is the folder holding the scripts (default: this folder).
class Program
{
    static void Main(string[] args)
    {
        string dir = Path.GetFullPath(args.Length > 0 ? args[0] : "examples/ProcessRunner");
        AutoResetEvent restarted = new AutoResetEvent(false);
        ProcessManager pm = ProcessManager.CreateProcessController();
        pm.Description = "child";
        pm.ProcessPath = dir;
        pm.ProcessName = "child.sh";
        pm.RestartDelay = TimeSpan.FromSeconds(1);
        pm.BatchPath = Path.Combine(dir, "intermission.sh");
        pm.Message += (s, e, message, error, ex) => Console.WriteLine((error ? "Error: " : "Message: ") + message);
        pm.RunStateChanged += (s, e) => Console.WriteLine("RunStateChanged: " + pm.Runstate);
        pm.RestartDelayStart += (s, e) => Console.WriteLine("RestartDelayStart");
        pm.RestartDelayEnd += (s, e) => { Console.WriteLine("RestartDelayEnd"); restarted.Set(); };
        pm.RestartDelayCancelled += (s, e) => Console.WriteLine("RestartDelayCancelled");
        pm.NextScheduleChanged += (s, e) => Console.WriteLine("NextScheduleChanged");

        Console.WriteLine("Start: " + pm.Start(false));
        // WaitOne returns on the first Set or after 15 seconds, and the result is ignored.
        // AutoResetEvent clears itself on release, so the second wait needs a fresh
        // RestartDelayEnd.
        restarted.WaitOne(15000);
        Console.WriteLine("Restart");
        pm.Restart();
        restarted.WaitOne(15000);
        Console.WriteLine("Stop");
        pm.Stop();
        // Pauses one second so that events raised after Stop can still print before NextSchedule
        // is read and Main returns.
        Thread.Sleep(1000);
        Console.WriteLine("NextSchedule: " + pm.NextSchedule);
    }
}
