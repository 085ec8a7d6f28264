/*
 * xUnit tests drive ProcessManager, an older manager, ProcessManagement and NetworkDateServer
 * using shell scripts written into a per-test temporary folder. Create wires a manager's events
 * into a shared log list, and all access to that list is locked because handlers run on other
 * threads. Tests then use WaitFor to poll the log, or files the scripts append to, until the
 * expected entries appear. Dispose stops the last created manager and deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using SolneDor.ServerExtensionProcessController;
using Xunit;
using OlderProcessManager = SolneDor.ServerExtension.ProcessManager;

public class ProcessManagerTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own empty folder; the "N"
    /// format leaves only hex digits in the name.
    /// </summary>
    readonly string Dir = Path.Combine(Path.GetTempPath(), "pm-tests-" + Guid.NewGuid().ToString("N"));
    readonly List<string> Log = new List<string>();
    /// <summary>
    /// Holds only the latest manager from Create, and that is the only one Dispose stops.
    /// </summary>
    ProcessManager Manager;

    public ProcessManagerTests()
    {
        Directory.CreateDirectory(Dir);
    }

    public void Dispose()
    {
        try { if (Manager != null) Manager.Stop(); }
        catch (InvalidOperationException) { } // the process exited just before the kill
        // Gives the killed process and the event threads a moment before the folder holding the
        // scripts is removed.
        Thread.Sleep(300);
        Directory.Delete(Dir, true);
    }

    string Script(string name, string body, string folder = null)
    {
        string path = Path.Combine(folder ?? Dir, name);
        // File.WriteAllText leaves the file without execute permission, so chmod must finish
        // before the script can be started.
        File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
        Process.Start("chmod", "+x " + path).WaitForExit();
        return path;
    }

    void Record(string entry)
    {
        lock (Log) Log.Add(entry);
    }

    int Count(string entry)
    {
        lock (Log) return Log.Count(e => e == entry);
    }

    /// <summary>
    /// Polls every 50 ms and returns true once the condition holds. It returns false after more
    /// than the given number of seconds (15 by default).
    /// </summary>
    static bool WaitFor(Func<bool> condition, int seconds = 15)
    {
        Stopwatch watch = Stopwatch.StartNew();
        while (!condition())
        {
            if (watch.Elapsed.TotalSeconds > seconds) return false;
            Thread.Sleep(50);
        }
        return true;
    }

    ProcessManager Create(string processName, double delaySeconds = 1)
    {
        Manager = ProcessManager.CreateProcessController();
        Manager.Description = "test";
        Manager.ProcessPath = Dir;
        Manager.ProcessName = processName;
        Manager.RestartDelay = TimeSpan.FromSeconds(delaySeconds);
        // Error messages get the "error: " prefix, so assertions compare against text such as
        // "error: Process Error: disk full".
        Manager.Message += (s, e, message, error, ex) => Record((error ? "error: " : "") + message);
        Manager.RestartDelayStart += (s, e) => Record("RestartDelayStart");
        Manager.RestartDelayEnd += (s, e) => Record("RestartDelayEnd");
        Manager.RestartDelayCancelled += (s, e) => Record("RestartDelayCancelled");
        return Manager;
    }

    [Fact]
    public void StartX64UsesTheFolderWith64AndAMissingFileFails()
    {
        Directory.CreateDirectory(Dir + "/bin64");
        Script("server.sh", "exec sleep 10", Dir + "/bin64");
        ProcessManager pm = Create("server.sh");
        pm.ProcessPath = Dir + "/bin";
        // The script exists only in bin64, so this success shows that Start(true) looks in the
        // folder with 64 appended.
        Assert.True(pm.Start(true));
        Assert.True(pm.ProcessRunning);
        pm.Stop();
        Assert.True(WaitFor(() => !pm.Runstate));

        // Dir/bin does not exist yet, so Start(false) fails once with the missing-file message and
        // succeeds after the script is placed there.
        Assert.False(pm.Start(false));
        Assert.Equal(1, Count("error: Could not find Process Executable File."));
        Assert.False(pm.ProcessRunning);
        Directory.CreateDirectory(Dir + "/bin");
        Script("server.sh", "exec sleep 10", Dir + "/bin");
        Assert.True(pm.Start(false));
    }

    [Fact]
    public void ExitRunsTheIntermissionThenRestartsAfterTheDelay()
    {
        string order = Path.Combine(Dir, "order.txt");
        // The server appends "server" and exits with code 2, and the batch appends "batch". The
        // order server, batch, server shows the intermission runs between the exit and the
        // restart.
        Script("server.sh", "echo server >> " + order + "\nexit 2");
        ProcessManager pm = Create("server.sh");
        pm.BatchPath = Script("batch.sh", "echo batch >> " + order);
        Assert.True(pm.Start(false));
        Assert.True(WaitFor(() => Count("RestartDelayEnd") >= 1));
        // The server keeps cycling and appending, so only the first three lines are compared.
        Assert.True(WaitFor(() => File.ReadAllLines(order).Length >= 3));
        Assert.Equal(new[] { "server", "batch", "server" }, File.ReadAllLines(order).Take(3));
        lock (Log)
        {
            Assert.True(Count("Process [test] exited [2].") >= 1);
            // Monitor locks are reentrant, so Count can lock again inside this block while the log
            // stays fixed for both index lookups.
            Assert.True(Log.IndexOf("RestartDelayStart") < Log.LastIndexOf("Process started."));
        }
    }

    [Fact]
    public void StopKillsWithoutRestartAndCancelsAPendingDelay()
    {
        Script("server.sh", "exec sleep 10");
        ProcessManager pm = Create("server.sh");
        Assert.True(pm.Start(false));
        pm.Stop();
        Assert.True(WaitFor(() => !pm.Runstate));
        // 1.5 s is longer than the 1 s delay, so any restart would have logged a second "Process
        // started."
        Thread.Sleep(1500);
        Assert.Equal(1, Count("Process started."));
        Assert.Equal(0, Count("RestartDelayStart"));

        Script("quick.sh", "exit 0");
        // quick.sh exits at once and the 5 s delay begins. Stop within that delay must cancel it,
        // raising the event and the "Restart Cancelled" message exactly once.
        pm = Create("quick.sh", 5);
        Assert.True(pm.Start(false));
        Assert.True(WaitFor(() => Count("RestartDelayStart") == 1));
        pm.Stop();
        Assert.True(WaitFor(() => Count("RestartDelayCancelled") == 1));
        Assert.Equal(1, Count("Restart Cancelled"));
        Assert.False(pm.Runstate);

        // A second Stop raises no further cancellation, and a later cycle with a 1 s delay ends
        // normally.
        pm.Stop();
        pm.RestartDelay = TimeSpan.FromSeconds(1);
        Assert.True(pm.Start(false));
        Assert.True(WaitFor(() => Count("RestartDelayEnd") == 1));
        Assert.Equal(1, Count("RestartDelayCancelled"));
    }

    [Fact]
    public void RestartKillsAndTheProcessComesBackAfterTheDelay()
    {
        Script("server.sh", "exec sleep 10");
        ProcessManager pm = Create("server.sh");
        Assert.True(pm.Start(false));
        pm.Restart();
        // Restart kills the sleeping script, and a second "Process started." shows it came back
        // after the delay.
        Assert.True(WaitFor(() => Count("Process started.") == 2));
        Assert.True(pm.ProcessRunning);
    }

    [Fact]
    public void SchedulingIsWeeklyMonthlyOrOff()
    {
        // Captured before the schedule is computed, so the seven-day range check holds.
        DateTime now = DateTime.Now;
        int changed = 0;
        ProcessManager weekly = ProcessManager.CreateProcessController();
        weekly.NextScheduleChanged += (s, e) => changed++;
        weekly.RestartMode = 1;
        weekly.RestartPattern = new DateTime(2026, 12, 3, 4, 5, 6);
        // Setting RestartMode and then the pattern raised the event only once.
        Assert.Equal(1, changed);
        Assert.Equal(weekly.RestartPattern.DayOfWeek, weekly.NextSchedule.DayOfWeek);
        Assert.Equal(new TimeSpan(4, 5, 6), weekly.NextSchedule.TimeOfDay);
        Assert.InRange(weekly.NextSchedule, now, now.AddDays(7));

        ProcessManager monthly = ProcessManager.CreateProcessController();
        monthly.RestartPattern = new DateTime(2026, 12, 31, 23, 59, 59);
        // With RestartMode left at its default, day 31 maps to the last day of the current month;
        // in a 30-day month that is the 30th at 23:59:59.
        Assert.Equal(new DateTime(now.Year, now.Month, DateTime.DaysInMonth(now.Year, now.Month), 23, 59, 59), monthly.NextSchedule);

        ProcessManager off = ProcessManager.CreateProcessController();
        off.NextScheduleChanged += (s, e) => changed++;
        off.RestartMode = -1;
        off.RestartPattern = new DateTime(2026, 12, 3, 4, 5, 6);
        Assert.Equal(DateTime.MinValue, off.NextSchedule);
        // The counter is shared, so staying at 1 shows the disabled manager raised no change
        // event.
        Assert.Equal(1, changed);
    }

    [Fact]
    public void AStandardErrorLineArrivesAsAnErrorMessage()
    {
        Script("server.sh", "echo 'disk full' >&2\nexec sleep 10");
        Assert.True(Create("server.sh").Start(false));
        Assert.True(WaitFor(() => Count("error: Process Error: disk full") == 1));
    }

    [Fact]
    public void OlderManagerStartsAndCloseReleasesTheProcessWithoutRestart()
    {
        // The script writes to standard error and exits with code 4 after one second, so the older
        // manager reports both before restarting it.
        Script("server.sh", "echo 'disk full' >&2\nsleep 1\nexit 4");
        OlderProcessManager pm = new OlderProcessManager();
        pm.Description = "old";
        pm.ProcessPath = Dir;
        pm.ProcessName = "server.sh";
        pm.RestartDelay = TimeSpan.FromSeconds(1);
        pm.Message += (s, e, message, error, ex) => Record((error ? "error: " : "") + message);
        pm.Init();
        Assert.True(pm.ProcessNotRunning);
        pm.Stop();
        Assert.True(pm.Start(false));
        Assert.False(pm.ProcessNotRunning);
        Assert.True(WaitFor(() => Count("Process [old] exited [4].") == 1));
        Assert.True(Count("error: Process Error: disk full") >= 1);
        Assert.True(WaitFor(() => Count("Process started.") == 2));

        pm.Close();
        // 2.5 s covers the script's one-second run plus the one-second delay, so any restart after
        // Close would appear in the counts.
        Thread.Sleep(2500);
        Assert.Equal(1, Count("Process [old] exited [4]."));
        Assert.Equal(2, Count("Process started."));
    }

    [Fact]
    public void ProcessManagementAddsRemovesAndReturnsNullOutOfRange()
    {
        ProcessManagement list = new ProcessManagement();
        ProcessManager first = ProcessManager.CreateProcessController();
        ProcessManager second = ProcessManager.CreateProcessController();
        list.Add(first);
        list.Add(second);
        Assert.Same(second, list[1]);
        // The indexer returns null for both ends out of range, and Remove shifts later entries
        // down.
        Assert.Null(list[2]);
        Assert.Null(list[-1]);
        list.Remove(first);
        Assert.Equal(1, list.Count);
        Assert.Same(second, list[0]);
    }

    [Fact]
    public void NetworkDateServerSendsTheDateToEachClient()
    {
        // Port 0 lets the OS choose a free port. The probe is stopped so the server can bind it.
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        NetworkDateServer server = new NetworkDateServer();
        server.Port = port;
        // StartServer blocks, so it runs on its own thread, and StopServer must make it return
        // within the five-second join.
        Thread thread = new Thread(server.StartServer);
        thread.Start();
        for (int i = 0; i < 2; i++)
        {
            TcpClient client = new TcpClient();
            // Connecting is retried until the server listens. ReadToEnd needs the server to close
            // each connection after sending the date.
            Assert.True(WaitFor(() => { try { client.Connect("127.0.0.1", port); return true; } catch (SocketException) { return false; } }));
            string text = new StreamReader(client.GetStream()).ReadToEnd();
            Assert.InRange(DateTime.Parse(text), DateTime.Now.AddMinutes(-1), DateTime.Now.AddSeconds(1));
            client.Close();
        }
        server.StopServer();
        Assert.True(thread.Join(5000));
        // Binding the port again checks that StopServer released it; Start throws a
        // SocketException if it is still held.
        probe = new TcpListener(IPAddress.Any, port);
        probe.Start();
        probe.Stop();
    }
}
