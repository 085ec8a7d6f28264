using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Sockets;
using System.Threading;
using System.Text;
using System.Security.Principal;
using System.Reflection;

using SolneDor.Base;

namespace SolneDor.ServerExtensionProcessController
{
    /// <summary>
    /// A Integrated Time Server for Test and Workshop purpose only.
    /// </summary>
    public class NetworkDateServer
    {
        private Boolean IsStopServer;
        public int Port = 13;

        public void StopServer()
        {
            this.IsStopServer = true;
        }

        public void StartServer()
        {
            IsStopServer = false;
            TcpListener listener = new TcpListener(System.Net.IPAddress.Any, Port);
            listener.Start();
            while (IsStopServer == false)
            {
                if (listener.Pending()) new Thread(new DateSender().SendDateToClient).Start(listener.AcceptTcpClient());
                else Thread.Sleep(1000);
            }
            listener.Stop();
        }

        /// <summary>
        /// Internal object to transfer date.
        /// </summary>
        internal class DateSender
        {
            /// <summary>
            /// The method transfer the date to the Tcp/Ip client.
            /// </summary>
            /// <param name="client"></param>
            public void SendDateToClient(Object client)
            {
                TcpClient clientSocket = (TcpClient)client;
                NetworkStream networkStream = clientSocket.GetStream();
                Byte[] sendBytes = Encoding.ASCII.GetBytes(DateTime.Now.ToString());
                networkStream.Write(sendBytes, 0, sendBytes.Length);
                networkStream.Close();
                clientSocket.Close();
            }
        }
    }

    /// <summary>
    /// Restart Schedule
    /// </summary>
    internal class RestartScheduler
    {
        private static readonly Logger Log = LoggerFactory.GetLogger(typeof(RestartScheduler));

        /// <summary>
        /// Schedules the next restart for the specified weekday and time. 
        /// Scheduling time will be the next, if already passed on current day.
        /// </summary>
        /// <param name="timer">Associated timer</param>
        /// <param name="day">Restart weekday</param>
        /// <param name="time">Restart Time</param>
        public static DateTime ScheduleWeekly(System.Threading.Timer timer, DayOfWeek day, DateTime time)
        {
            DateTime now = DateTime.Now;
            DateTime sched = new DateTime(now.Year, now.Month, now.Day, time.Hour, time.Minute, time.Second);
            // A time already passed today moves to tomorrow before the weekday search, so a
            // pattern equal to today's weekday with a past time lands seven days ahead, not on
            // today.
            if (sched < now) sched = sched.AddDays(1);
            while (sched.DayOfWeek != day) sched = sched.AddDays(1);

            if (Log.IsInfoEnabled()) Log.Info("ScheduleWeekly", "Scheduling next restart to [" + sched.ToString("ddd, dd.MM.yyyy HH:mm:ss") + "]");
            // The delay is measured against a fresh DateTime.Now, so it can come out a few
            // milliseconds shorter than sched minus now.
            TimeSpan ts = sched - DateTime.Now;
            // Timer.Change takes milliseconds with Timeout.Infinite as the period, so it fires once; the
            // next restart is armed again only when Schedule runs after the process has been
            // started anew.
            timer.Change((Int64)ts.TotalMilliseconds, Timeout.Infinite);
            return sched;
        }

        /// <summary>
        /// Schedules the next restart for the specified day in month and time. 
        /// Scheduling time will be the next, if already passed on current day.
        /// </summary>
        /// <param name="timer">Associated timer</param>
        /// <param name="dayInMonth">Restart day in month</param>
        /// <param name="time">Restart Time</param>
        public static DateTime ScheduleMonthly(System.Threading.Timer timer, Int32 dayInMonth, DateTime time)
        {
            // Fallback of 28 fits every month, so the clamp still yields a valid date if the
            // lookup throws.
            Int32 daysInCurMonth = 28;
            DateTime now = DateTime.Now;

            try
            {
                daysInCurMonth = DateTime.DaysInMonth(now.Year, now.Month);
            }
            catch (Exception ex)
            {
                Log.Error("ScheduleMonthly", "DateTime.DaysInMonth crashed. Params: [year=" + now.Year.ToString() + ",month={1}]" + now.Month.ToString());
                Log.Error("ScheduleMonthly", ex.Message);
            }

            // A requested day beyond the month's length is clamped to the last day, e.g. day 31 in
            // a 30-day month schedules on the 30th.
            Int32 requestedDay = dayInMonth;
            if (daysInCurMonth < dayInMonth) dayInMonth = daysInCurMonth;
            DateTime sched = new DateTime(now.Year, now.Month, dayInMonth, time.Hour, time.Minute, time.Second);
            // When this month's slot has passed, the next month is used and the day is clamped
            // again against that month's length.
            if (sched < now)
            {
                daysInCurMonth = DateTime.DaysInMonth(now.AddMonths(1).Year, now.AddMonths(1).Month);
                // The requested day is clamped anew, so a 31 clamped to 30 this month is 31 again
                // when next month has 31 days.
                dayInMonth = Math.Min(requestedDay, daysInCurMonth);
                sched = new DateTime(now.AddMonths(1).Year, now.AddMonths(1).Month, dayInMonth, time.Hour, time.Minute, time.Second);
            }

            if (Log.IsInfoEnabled()) Log.Info("ScheduleMonthly", "Scheduling next restart to [" + sched.ToString("ddd, dd.MM.yyyy HH:mm:ss") + "]");
            TimeSpan ts = sched - DateTime.Now;
            timer.Change((Int64)ts.TotalMilliseconds, Timeout.Infinite);
            return sched;
        }
    }


    /// <summary>
    /// Runs a configured batch or program synchronously and blocks until it exits; start failures
    /// are logged and swallowed so the restart can go on.
    /// </summary>
    internal class IntermissionHandler
    {
        private readonly String Path;
        private readonly Logger Log = LoggerFactory.GetLogger(typeof(IntermissionHandler));

        internal IntermissionHandler(String path)
        {
            this.Path = path;
        }

        public void Execute()
        {
            Log.Info("Execute", "Executing [" + Path + "]");
            try
            {
                Process p = new Process();
                p.EnableRaisingEvents = true;
                p.StartInfo = new ProcessStartInfo(Path);
                p.Start();
                // Blocking here delays the restart of the managed process until the batch has
                // finished.
                p.WaitForExit();
                p.Close();
            }
            catch (Exception ex)
            {
                Log.Error("Execute", ex.Message);
            }
            Log.Info("Execute", "DONE      [" + Path + "]");
        }
    }

    /// <summary>
    /// Maps a subprocess to properties and provides methods for its control.
    /// </summary>
    internal class ProcessController : IProcessController
    {
        public event System.EventHandler ProcessStarting;
        public event System.EventHandler ProcessStarted;
        public event System.EventHandler ProcessStopping;
        public event System.EventHandler ProcessKilling;
        public event System.EventHandler Error;

        public string ProcessDescription { get; set; } = "";
        private System.Diagnostics.Process MyProcess;
        private System.Diagnostics.ProcessStartInfo MyStartInfo = null;
        private string ErrorString;
        private readonly Logger Log = LoggerFactory.GetLogger(typeof(ProcessController));

        /// <summary>
        /// Constructor
        /// </summary>
        internal ProcessController() { }

        /// <summary>
        /// Event handler for process exits.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MyProcess_Exited(object sender, EventArgs e)
        {
            this.HandleProcessExit();
        }

        /// <summary>
        /// Reads exit data, detaches the handlers, closes and clears MyProcess before notifying, so
        /// listeners that restart see a null process and Start does not throw.
        /// </summary>
        private void HandleProcessExit()
        {
            if (MyProcess != null)
            {
                DateTime exitTime = DateTime.MinValue;
                Int32 exitCode = 0;
                // ExitTime and ExitCode can throw after the process object is gone; defaults
                // MinValue and 0 are then reported.
                try
                {
                    exitTime = MyProcess.ExitTime;
                    exitCode = MyProcess.ExitCode;
                }
                catch (Exception ex)
                {
                    Log.Warn("HandleProcessExit", ex.Message);
                }
                this.MyProcess.Exited -= new EventHandler(this.MyProcess_Exited);
                this.MyProcess.ErrorDataReceived -= new DataReceivedEventHandler(this.MyProcess_ErrorDataReceived);
                this.MyProcess.Close();
                this.MyProcess = null;
                this.OnProcessExit(exitTime, exitCode);
            }
        }

        private void OnProcessExit(DateTime exitTime, Int32 exitCode)
        {
            if (ProcessExited != null)
            {
                // Each exit listener is called in its own try block so one failing handler does
                // not stop the others.
                foreach (Delegate handler in ProcessExited.GetInvocationList())
                {
                    try
                    {
                        ProcessExitHandler ph;
                        // Only handlers matching ProcessExitHandler are invoked; others are
                        // skipped silently.
                        if ((ph = handler as ProcessExitHandler) != null)
                        {
                            ph(this, EventArgs.Empty, exitTime, exitCode);
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Error("OnProcessExit", ex.Message);
                    }
                }
            }
        }

        private void OnProcessStarting()
        {
            if (ProcessStarting != null) ProcessStarting(this, System.EventArgs.Empty);
        }

        private void OnProcessStarted()
        {
            if (ProcessStarted != null) ProcessStarted(this, System.EventArgs.Empty);
        }

        private void OnProcessStopping()
        {
            if (ProcessStopping != null) ProcessStopping(this, System.EventArgs.Empty);
        }

        private void OnProcessKilling()
        {
            if (ProcessKilling != null) ProcessKilling(this, System.EventArgs.Empty);
        }

        private void OnError(string error)
        {
            ErrorString = error;
            if (Error != null) Error(this, System.EventArgs.Empty);
        }

        /// <summary>
        /// Gets or sets process startup parameters
        /// </summary>
        public ProcessStartInfo StartInfo
        {
            get { return MyStartInfo; }
            set { MyStartInfo = value; }
        }

        public event ProcessExitHandler ProcessExited;

        /// <summary>
        /// Indicates whether the process is responsive
        /// </summary>
        public bool IsResponsive
        {
            get
            {
                // A null process counts as responsive, so no process is never treated as hung.
                return (MyProcess == null || MyProcess.Responding);
            }
        }

        /// <summary>
        /// Starts the process.
        /// </summary>
        /// <returns></returns>
        public bool Start()
        {
            this.OnProcessStarting();

            // Only one process per controller; a second Start without an exit in between throws.
            if (MyProcess != null)
                throw new Exception("Starting not possible: Process not null.");

            if (MyStartInfo == null)
                throw new Exception("Starting not possible: No ProcessStartInfo.");

            MyProcess = new System.Diagnostics.Process();
            MyProcess.EnableRaisingEvents = true;
            MyProcess.Exited += new System.EventHandler(this.MyProcess_Exited);
            MyProcess.ErrorDataReceived += new System.Diagnostics.DataReceivedEventHandler(MyProcess_ErrorDataReceived);

            // Standard error must be redirected with shell execute off, otherwise
            // BeginErrorReadLine below throws.
            MyStartInfo.RedirectStandardError = true;
            MyStartInfo.UseShellExecute = false;
            MyProcess.StartInfo = MyStartInfo;

            bool success = false;

            try
            {
                Log.Debug("Start", "StartInfo: [" + MyStartInfo.FileName + "] " + (File.Exists(MyStartInfo.FileName) ? "exists." : "does not exist."));
                success = MyProcess.Start();
            }
            catch (System.ComponentModel.Win32Exception ex)
            {
                OnError("Could not find Process Executable File.");
                this.Log.Info("Start", "Starting Process: " + ex.Message);
            }
            catch (Exception ex)
            {
                this.Log.Info("Start", "Starting Process: " + ex.Message);
            }

            if (success)
            {
                // Asynchronous reading begins only after a successful start; ErrorDataReceived
                // then fires per line.
                MyProcess.BeginErrorReadLine();
                OnProcessStarted();
            }
            else MyProcess = null;
            return success;
        }

        void MyProcess_ErrorDataReceived(object sender, System.Diagnostics.DataReceivedEventArgs e)
        {
            // Null data marks the end of the error stream and is ignored; an empty line is
            // reported as an exit without error text.
            if (e.Data != null)
            {
                if (e.Data != string.Empty)
                {
                    Log.Error("MyProcess_ErrorDataReceived", "Process " + ProcessDescription + " Error : " + e.Data);
                    OnError("Process Error: " + e.Data);
                }
                else
                {
                    Log.Info("MyProcess_ErrorDataReceived", "Process " + ProcessDescription + " Info : Module has been terminated without any error. By user for example.");
                    OnError("Process Error: - no error data -");
                }
            }
        }

        /// <summary>
        /// Closes the process and sends informations which have to be saved.
        /// </summary>
        public bool Quit()
        {
            this.OnProcessStopping();
            if (MyProcess != null)
            {
                // CloseMainWindow only requests closing; a true result does not mean the process
                // has exited.
                if (MyProcess.Responding)
                    return MyProcess.CloseMainWindow();
                else
                {
                    Log.Info("Quit", "Graceful end of Process not possible: Not responding.");
                    // The process is not responding here, so this always returns false.
                    return MyProcess.Responding;
                }
            }
            return false;
        }

        /// <summary>
        /// Kills the process.
        /// </summary>
        public void Kill()
        {
            this.OnProcessKilling();
            if (MyProcess != null)
                MyProcess.Kill();
        }

        /// <summary>
        /// Closes the Process.
        /// </summary>
        public void Close()
        {
            if (MyProcess != null)
            {
                MyProcess.Close();
            }
        }

        /// <summary>
        /// This should respond to the "manual" counterpart of report status for process checker.
        /// </summary>
        [Obsolete]
        public void ReportStatus()
        {
            if (MyProcess != null)
            { }
        }

        public string ErrorMessage
        {
            get { return ErrorString; }
        }
    }

    /// <summary>
    /// Typed list of ProcessManager; the indexer returns null and ignores writes for indices out of
    /// range instead of throwing.
    /// </summary>
    public class ProcessManagement : System.Collections.CollectionBase
    {
        public void Add(ProcessManager pm)
        {
            this.List.Add(pm);
        }

        public ProcessManager this[int index]
        {
            get
            {
                ProcessManager pm = null;
                if (index >= 0 && index < this.List.Count)
                {
                    pm = (ProcessManager)this.List[index];
                }
                return pm;
            }

            set
            {
                if (index >= 0 && index < this.List.Count)
                {
                    this.List[index] = value;
                }
            }

        }

        public void Remove(ProcessManager pm)
        {
            this.List.Remove(pm);
        }
    }

    /// <summary>
    /// ProcessController allows periodic restarts and can control the restart mechanism 
    /// for the specified process.
    /// </summary>
    /// <remarks>Quit closes the application gracefull, while initiating restart (see OnExit), 
    /// Kill doesnt care and restarts the application</remarks>
    public class ProcessManager
    {
        public delegate void MessageEventHandler(object sender, EventArgs e, string message, bool error, System.Exception ex);
        private static readonly Logger Log = LoggerFactory.GetLogger(typeof(ProcessManager));
        /// <summary>
        /// Custom accessors forward to the private delegate; removal is skipped when nothing is
        /// subscribed.
        /// </summary>
        public event MessageEventHandler Message
        {
            add
            {
                this.OnMessageEvent += value;
            }
            remove
            {
                if (this.OnMessageEvent != null)
                {
                    this.OnMessageEvent -= value;
                }
            }
        }

        private MessageEventHandler OnMessageEvent;

        public event System.EventHandler NextScheduleChanged;
        public event System.EventHandler RestartDelayStart;
        public event System.EventHandler RestartDelayEnd;
        public event System.EventHandler RestartDelayCancelled;
        public event System.EventHandler RunStateChanged;

        /// <summary>
        /// Negative disables scheduled restarts, 1 or RestartWeekly means weekly, any other
        /// non-negative value monthly.
        /// </summary>
        public int RestartMode;
        public string Description = "";
        public int ConfigID = -1;
        public Int64 LastStarted = -1;
        public string ProcessPath = String.Empty; // empty not allowed, but should not cause exceptions
        public string ProcessArguments = String.Empty; // no arguments by default

        /// <summary>
        /// Gets the next scheduled date.
        /// </summary>
        public DateTime NextSchedule { get { return NextScheduleProperty; } }
        private DateTime NextScheduleProperty = DateTime.MinValue;
        /// <summary>
        /// Decides in Controller_ProcessExited whether an exit leads to a delayed restart; Stop
        /// clears it, Start and Restart set it.
        /// </summary>
        private Boolean IsRestartRequested = true;

        /// <summary>
        /// Sets the delay before process restarts automatically. Takes effect on next restart.
        /// </summary>
        public TimeSpan RestartDelay
        {
            get
            {
                return this.RestartDelayTime;
            }
            set
            {
                lock (this)
                {
                    this.RestartDelayTime = value;
                }
            }
        }

        private TimeSpan RestartDelayTime = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Sets the date + time for scheduled restarts.
        /// </summary>
        public DateTime RestartPattern
        {
            get
            {
                return RestartMask;
            }
            set
            {
                // Assigning the same value does not reschedule; a change reschedules immediately.
                if (RestartMask != value)
                {
                    lock (this)
                    {
                        RestartMask = value;
                        this.Schedule();
                    }
                }
            }
        }

        /// <summary>
        /// Day, weekday and time of day are taken from this value; the date part is otherwise
        /// ignored.
        /// </summary>
        private DateTime RestartMask = DateTime.Now;

        private IProcessController Controller;
        private System.Threading.Timer RestartTimer;

        /// <summary>
        /// True, while the process is managed as running or waiting for its restart.
        /// </summary>
        public bool Runstate
        {
            get
            {
                return IsRunstate;
            }
            private set
            {
                if (IsRunstate != value)
                {
                    IsRunstate = value;
                    OnRunStateChanged();
                }
            }
        }

        /// <summary>
        /// True, if the process is set up for weekly restart sheduling. 
        /// Restart will take place on the weekday stored in the pattern.
        /// </summary>
        public Boolean RestartWeekly
        {
            get
            {
                return this.IsRestartWeekly;
            }
            set
            {
                if (this.IsRestartWeekly != value)
                {
                    this.IsRestartWeekly = value;
                    this.Schedule();
                }
            }
        }
        private Boolean IsRestartWeekly;

        /// <summary>
        /// Name of the process binary, which will be restarted. Changes will affect at the next restart.
        /// </summary>
        public string ProcessName
        {
            get
            {
                return this.ProcessNameProperty;
            }
            set
            {
                this.ProcessNameProperty = value;
            }
        }
        private string ProcessNameProperty = String.Empty;

        /// <summary>
        /// Path to the batch to execute on process exit. Changes will affect the next round trip.
        /// </summary>
        public string BatchPath
        {
            get
            {
                return this.BatchPathProperty;
            }
            set
            {
                // Null and empty both disable the batch and clear BatchPath.
                if (value == null)
                {
                    this.Intermission = null;
                    this.BatchPathProperty = String.Empty;
                    return;
                }

                if (value != String.Empty)
                {
                    this.Intermission = new IntermissionHandler(value);
                    this.BatchPathProperty = value;
                }

                else
                {
                    this.Intermission = null;
                    this.BatchPathProperty = String.Empty;
                }
            }
        }

        private string BatchPathProperty = String.Empty;
        private IntermissionHandler Intermission;

        /// <summary>
        /// True, when the process is in running state. Different from managments running state.
        /// </summary>
        public Boolean ProcessRunning { get { return IsProcessRunning; } }

        /// <summary>
        /// Creates a ProcessManager with a new ProcessController.
        /// </summary>
        /// <returns></returns>
        public static ProcessManager CreateProcessController()
        {
            return new ProcessManager(new ProcessController());
        }

        protected void OnMessage(string message, Boolean error, Exception ex)
        {
            if (OnMessageEvent != null) OnMessageEvent(this, EventArgs.Empty, message, error, ex);
        }

        protected void OnNextScheduleChanged()
        {
            if (NextScheduleChanged != null) NextScheduleChanged(this, EventArgs.Empty);
        }

        protected void OnRestartDelayStart()
        {
            try
            {
                if (RestartDelayStart != null) RestartDelayStart(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                Log.Error("OnRestartDelayStart", ex.Message);
            }
        }

        protected void OnRestartDelayEnd()
        {
            try
            {
                if (RestartDelayEnd != null) RestartDelayEnd(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                Log.Error("OnRestartDelayEnd", ex.Message);
            }
        }

        protected void OnRestartDelayCancelled()
        {
            try
            {
                if (RestartDelayCancelled != null) RestartDelayCancelled(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                ProcessManager.Log.Error("OnRestartDelayCancelled", ex.Message);
            }
        }

        protected void OnRunStateChanged()
        {
            if (RunStateChanged != null) RunStateChanged(this, EventArgs.Empty);
        }

        /// <summary>
        /// Set by Stop to end the restart delay early; auto-reset, so one Set cancels one pending
        /// wait, and reset at each exit.
        /// </summary>
        private AutoResetEvent RestartCancelEvent = new AutoResetEvent(false);
        private delegate Boolean RestartWaitDelegate();

        public ProcessManager(IProcessController processController)
        {
            ProcessManager.Log.Debug("ProcessManager", "Created.");
            this.Controller = processController;
            this.Init();

        }

        void Begin_WaitForRestart()
        {
            OnRestartDelayStart();

            ProcessManager.RestartWaitDelegate waitDelegate = new RestartWaitDelegate(WaitForRestart);
            // The delay runs on a thread-pool thread so the exit event handler returns at once.
            waitDelegate.BeginInvoke(new System.AsyncCallback(End_WaitForRestart), waitDelegate);
        }

        Boolean WaitForRestart()
        {
            // True means the event was set (cancelled), false means the delay elapsed.
            return this.RestartCancelEvent.WaitOne(this.RestartDelay, true);
        }

        void End_WaitForRestart(IAsyncResult ar)
        {
            RestartWaitDelegate d = ar.AsyncState as RestartWaitDelegate;

            // A missing delegate is treated as an elapsed delay and restarts.
            if (d == null || !d.EndInvoke(ar))
            {
                RestartFromExitEvent();
                OnRestartDelayEnd();
            }
            else
            {
                Log.Info("End_WaitForRestart", "Delayed Restart has been Cancelled.");
                OnMessage("Restart Cancelled", false, null);
                OnRestartDelayCancelled();
                this.Runstate = false;
            }
        }

        void Cancel_WaitForRestart()
        {
            this.RestartCancelEvent.Set();
        }

        private void RestartFromExitEvent()
        {
            // Run state is set before the batch runs so the manager reads as active during the
            // intermission.
            this.Runstate = true;
            if (this.Intermission != null)
                this.Intermission.Execute();

            ProcessManager.Log.Info("RestartFromExitEvent", "Restarting Process [" + Description + "].");
            try
            {
                this.Runstate = this.Controller.Start();
                // Re-arms the one-shot restart timer for the next weekly or monthly slot.
                this.Schedule();
            }
            catch (Exception ex)
            {
                ProcessManager.Log.Error("RestartFromExitEvent", "Starting Process: " + ex.Message);
                this.Runstate = false;
            }
        }

        /// <summary>
        /// Schedules the next restart by restart mode and quantum.
        /// </summary>
        private void Schedule()
        {
            // Negative restart mode disables scheduling entirely, and no timer is created.
            if (this.RestartMode < 0) return;

            if (this.RestartTimer == null)
            {
                this.RestartTimer = new System.Threading.Timer(new System.Threading.TimerCallback(this.RestartCallback));
            }

            var oldValue = this.NextScheduleProperty;
            // Mode 1 or RestartWeekly is weekly on the pattern's weekday; every other non-negative
            // mode is monthly on the pattern's day of month.
            this.NextScheduleProperty = (this.RestartMode == 1 || this.IsRestartWeekly) ? RestartScheduler.ScheduleWeekly(this.RestartTimer, this.RestartMask.DayOfWeek, this.RestartMask) : RestartScheduler.ScheduleMonthly(this.RestartTimer, this.RestartMask.Day, this.RestartMask);

            // Listeners are notified only when the computed time actually differs.
            if (this.NextScheduleProperty.Ticks != oldValue.Ticks)
            {
                this.OnMessage("Process [" + this.Description + "] has been scheduled for restart @ [" + this.NextScheduleProperty + "]", false, null);
                OnNextScheduleChanged();
            }
        }

        /// <summary>
        /// Callback for the time to restart.
        /// </summary>
        /// <param name="state"></param>
        void RestartCallback(object state)
        {
            Log.Info("RestartCallback", "Invoking scheduled restart.");
            this.OnMessage("Performing scheduled restart ...", false, null);
            // Kill only ends the process; the restart follows from the exit event and the restart
            // delay.
            this.TakeDown();
        }

        /// <summary>
        /// Terminates the associated process. The restart mode decides, how 
        /// to make sure, that the process is restarted. Periodic restart by sheduler 
        /// can be specified.
        /// </summary>
        private void TakeDown()
        {
            if (this.Controller != null)
                this.Controller.Kill();
        }

        /// <summary>
        /// Initiates the Controller
        /// </summary>
        private void Init()
        {
            // All controller events are wired once here; the constructor must run this before any
            // Start.
            this.Controller.ProcessExited += new ProcessExitHandler(this.Controller_ProcessExited);
            this.Controller.ProcessKilling += new System.EventHandler(Controller_ProcessKilling);
            this.Controller.ProcessStarted += new System.EventHandler(Controller_ProcessStarted);
            this.Controller.ProcessStarting += new System.EventHandler(Controller_ProcessStarting);
            this.Controller.ProcessStopping += new System.EventHandler(Controller_ProcessStopping);
            this.Controller.Error += new System.EventHandler(this.Controller_Error);
        }
        protected void Controller_Error(object sender, EventArgs e)
        {
            this.OnMessage(this.Controller.ErrorMessage, true, null);
        }
        protected void Controller_ProcessStopping(object sender, EventArgs e)
        {
        }
        protected void Controller_ProcessStarting(object sender, EventArgs e)
        {
        }
        protected void Controller_ProcessStarted(object sender, EventArgs e)
        {
            this.OnMessage("Process started.", false, null);
            Runstate = true;
            this.IsProcessRunning = true;
        }
        protected void Controller_ProcessKilling(object sender, EventArgs e)
        {
        }


        protected void Controller_ProcessExited(object sender, EventArgs e, DateTime exitTime, int exitCode)
        {
            this.IsProcessRunning = false;
            ProcessManager.Log.Info("Controller_ProcessExited", "Process [" + Description + "] exited @ [" + exitTime.ToString("dd.MM.yyyy HH:mm:ss.fff") + "] with Code [" + exitCode + "]");
            this.OnMessage("Process [" + Description + "] exited [" + exitCode + "].", false, null);
            // Drops a cancel that Stop signalled while no wait was pending.
            this.RestartCancelEvent.Reset();

            // The delay begins for every exit, including crashes and scheduled kills, while a
            // restart is requested.
            if (IsRestartRequested)
            {
                this.OnMessage("Waiting [" + this.RestartDelay.TotalSeconds + "] seconds before restart.", false, null);
                ProcessManager.Log.Info("Controller_ProcessExited", "Waiting [" + RestartDelay.TotalSeconds + "] seconds before restart.");
                this.Begin_WaitForRestart();
            }
            else
            {
                this.Runstate = false;
            }
        }

        private Boolean IsRunstate;
        private bool IsProcessRunning;

        /// <summary>
        /// Starts the associated process.
        /// </summary>
        public bool Start(bool x64)
        {
            lock (this)
            {
                // The x64 flag appends "64" to the folder, e.g. path C:\Srv and name a.exe become
                // C:\Srv64\a.exe.
                Controller.StartInfo = new ProcessStartInfo(ProcessPath + (x64 ? "64" : "") + "\\" + this.ProcessNameProperty)
                {
                    CreateNoWindow = true,
                    WorkingDirectory = ProcessPath + (x64 ? "64" : ""),
                    Arguments = ProcessArguments
                };

                this.IsRestartRequested = true;
                Controller.ProcessDescription = Description;
                Log.Info("Start", "Starting: " + Controller.StartInfo.FileName);

                bool result = false;
                try
                {
                    result = Controller.Start();
                }
                catch (Exception ex)
                {
                    Log.Error("StartingProcess", ex.Message);
                }

                if (result && RestartMode >= 0)
                {
                    // A new timer replaces and disposes any previous one.
                    if (this.RestartTimer != null) this.RestartTimer.Dispose();
                    this.RestartTimer = new System.Threading.Timer(new System.Threading.TimerCallback(this.RestartCallback));
                    Schedule();
                }
                // Set after Controller.Start, which already raised ProcessStarted and set it to
                // true on success.
                IsProcessRunning = result;
                return result;
            }
        }

        /// <summary>
        /// Stops the associated process.
        /// </summary>
        public void Stop()
        {
            lock (this)
            {
                if (Controller == null) return;
                // Cleared first so the exit caused by TakeDown does not start a new restart delay.
                this.IsRestartRequested = false;

                // A running process is killed; otherwise a pending restart delay is cancelled.
                if (this.ProcessRunning)
                    TakeDown();
                else
                    this.Cancel_WaitForRestart();
            }
        }

        /// <summary>
        /// Restarts the associated process.
        /// </summary>
        public void Restart()
        {
            // Set so the exit following the kill leads to a delayed restart.
            IsRestartRequested = true;
            lock (this)
            {
                TakeDown();
            }
        }

    }
}
