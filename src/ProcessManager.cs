/*
 * Keeps an external process running through a ProcessController and restarts it after it exits.
 * Init must run first: it creates the controller and wires its events, and Start then builds the
 * start info and launches the process. When the process exits while a restart is requested, a
 * thread-pool wait on RestartCancelEvent runs for RestartDelay. A timeout restarts the process, while Stop
 * signals the event to cancel the restart. Stop, Restart and the scheduled timer all end a running
 * process through Kill, so the exit handler decides what follows, using flags shared between
 * caller threads and these callbacks.
 */
using System;
using System.Text;
using SolneDor.Base;
using System.Diagnostics;
using SolneDor.ServerExtensionProcessController;
using System.Threading;
using System.IO;

namespace SolneDor.ServerExtension
{
    public class ProcessManager
    {
        readonly Logger Log = LoggerFactory.GetLogger(typeof(ProcessManager));
        public string Description = "";
        public int ConfigID = -1;
        public Int64 LastStarted = -1;

        public ProcessManager()
        {
            Log.Debug("ProcessManager", "Created.");
        }

        //Control Methods: Start/Stop/Restart
        #region Control Methods
        delegate bool RestartWaitDelegate();
        /// <summary>
        /// Negative turns scheduled restarts off; 1 or RestartWeekly schedules weekly, and any other
        /// non-negative value, including the default 0, schedules monthly.
        /// </summary>
        public int RestartMode = 0;
        /// <summary>
        /// Read by the exit handler to choose between a delayed restart and going idle; Start and
        /// Restart set it, Stop clears it.
        /// </summary>
        bool IsRestartRequested = true;
        /// <summary>
        /// Only its DayOfWeek or Day part picks the schedule day, and the whole value is passed to
        /// the scheduler alongside it.
        /// </summary>
        DateTime RestartMask = DateTime.Now;
        string processName = string.Empty;
        public string ProcessPath = string.Empty;
        public string ProcessArguments = string.Empty;
        string batchPath = string.Empty;
 
        protected void OnNextScheduleChanged()
        {
            if (NextScheduleChanged != null) NextScheduleChanged(this, EventArgs.Empty);
        }
        /// <summary>
        /// Handler exceptions are logged and swallowed so a failing subscriber cannot break the
        /// restart sequence; OnMessage and OnNextScheduleChanged do not guard their handlers this
        /// way.
        /// </summary>
        protected void OnRestartDelayStart()
        {
            try
            {
                if (RestartDelayStart != null) RestartDelayStart(this, EventArgs.Empty);
            }
            catch (Exception e)
            {
                Log.Error("OnRestartDelayStart",e.Message); 
            }
        }
        protected void OnRestartDelayEnd()
        {
            try
            {
                if (RestartDelayEnd != null) RestartDelayEnd(this, EventArgs.Empty);
            }
            catch (Exception e)
            {
                Log.Error("OnRestartDelayEnd", e.Message); 
            }
        }
        protected void OnRestartDelayCancelled()
        {
            try
            {
                if (RestartDelayCancelled != null) RestartDelayCancelled(this, EventArgs.Empty);
            }
            catch (Exception e)
            {
                Log.Error("OnRestartDelayCancelled", e.Message); 
            }
        }
        DateTime NextScheduleProperty = DateTime.MinValue;
        public DateTime NextSchedule { get { return NextScheduleProperty; } }
        public event EventHandler NextScheduleChanged;
        /// <summary>
        /// Runs WaitForRestart on a thread-pool thread through the delegate's BeginInvoke so the
        /// exit handler returns at once; the delegate is passed as the async state so
        /// End_WaitForRestart can call EndInvoke on it.
        /// </summary>
        void Begin_WaitForRestart()
        {
            OnRestartDelayStart();
            RestartWaitDelegate rwd = new RestartWaitDelegate(WaitForRestart);
            rwd.BeginInvoke(new AsyncCallback(End_WaitForRestart), rwd);
        }
        public event EventHandler RestartDelayStart;
        public event EventHandler RestartDelayEnd;
        public event EventHandler RestartDelayCancelled;
        /// <summary>
        /// Returns true when RestartCancelEvent is signalled before RestartDelayTime elapses, which means a
        /// cancel, and false on timeout; with the default 30 seconds and no Stop it returns false
        /// after 30 seconds.
        /// </summary>
        bool WaitForRestart()
        {
            return RestartCancelEvent.WaitOne(RestartDelayTime, true);
        }
        void End_WaitForRestart(IAsyncResult ar)
        {
            RestartWaitDelegate rwd = ar.AsyncState as RestartWaitDelegate;
            // A missing delegate counts as a timeout, so the restart still happens.
            bool cancelled = rwd != null && rwd.EndInvoke(ar);
            if (!cancelled)
            {
                RestartFromExitEvent();
                OnRestartDelayEnd();
            }
            else
            {
                Log.Info("End_WaitForRestart", "Delayed Restart has been Cancelled.");
                OnMessage("Restart Cancelled", false, null);
                OnRestartDelayCancelled();
                // Marks the manager idle because no process is running and none will be started.
                this.Runstate = false;
            }
        }
        /// <summary>
        /// Wakes a pending WaitForRestart early, which then reports a cancel.
        /// </summary>
        void Cancel_WaitForRestart()
        {
            RestartCancelEvent.Set();
        }
        void RestartFromExitEvent()
        {
            // Raised before the intermission and the start attempt, so listeners see the running
            // state while the intermission runs.
            Runstate = true;
            // The optional intermission set through BatchPath runs on this wait thread before
            // every delayed restart, but not on the first Start.
            if (this.Intermission != null) Intermission.Execute();
            Log.Info("RestartFromExitEvent", "Restarting Process [" + Description + "].");
            try
            {
                Runstate = Controller.Start();
                // Schedule reuses the existing timer and only reports when the computed next time
                // differs from the previous one.
                Schedule();
            }
            catch (Exception ex)
            {
                Log.Error("RestartFromExitEvent", "Starting Process: " + ex.Message);
                Runstate = false;
            }
        }
        /// <summary>
        /// Computes the next scheduled restart and stores it in NextScheduleProperty; the timer is
        /// created lazily and handed to RestartScheduler together with the day taken from
        /// RestartMask. For example, with RestartMode 1 and a mask on a Tuesday, ScheduleWeekly
        /// gets DayOfWeek.Tuesday; with mode 0 and a mask on the 15th, ScheduleMonthly gets 15.
        /// </summary>
        void Schedule()
        {
            if (RestartMode < 0) return;
            if (RestartTimer == null) RestartTimer = new Timer(RestartCallback);
            DateTime oldDT =  NextScheduleProperty;
            NextScheduleProperty = (RestartMode == 1 || IsRestartWeekly) ? RestartScheduler.ScheduleWeekly(RestartTimer, RestartMask.DayOfWeek, RestartMask) : RestartScheduler.ScheduleMonthly(RestartTimer, RestartMask.Day, RestartMask);
            // Comparing ticks suppresses the message and event when rescheduling yields the same
            // moment.
            if (NextScheduleProperty.Ticks != oldDT.Ticks)
            {
                OnMessage("Process [" + Description + "] has been scheduled for restart @ [" + NextScheduleProperty + "]", false, null);
                OnNextScheduleChanged();
            }
        }
        /// <summary>
        /// Fires from the timer and only kills the process; the exit handler then restarts it only
        /// if IsRestartRequested is still true.
        /// </summary>
        void RestartCallback(object state)
        {
            Log.Info("RestartCallback", "Invoking scheduled restart.");
            OnMessage("Performing scheduled restart ...", false, null);
            TakeDown();
        }
        #endregion

        #region Responsive Timer Methods
        /// <summary>
        /// IsResponsiveBuffer remembers the last reading, so the not-responding message is raised
        /// once per change from responsive to unresponsive rather than on every check. A failing
        /// check disposes ResponsiveTimer and clears the field.
        /// </summary>
        private void CheckResponsive()
        {
            if (Controller != null)
            {
                bool IsResponsive = true;
                try
                {
                    IsResponsive = Controller.IsResponsive;
                    if (!IsResponsive && IsResponsiveBuffer) OnMessage("Process UI is not responding.", true, null);
                    if (IsResponsiveBuffer != IsResponsive) IsResponsiveBuffer = IsResponsive;
                }
                catch (Exception ex)
                {
                    Log.Error("Checking Responsiveness:", ex.Message); 
                    ResponsiveTimer.Dispose();
                    ResponsiveTimer = null;
                }
            }
        }
        bool IsResponsiveBuffer = true;
        #endregion


        #region Shutdown Calls
        private void TakeDown()
        {
            // Kills rather than asking the process to quit; the resulting exit event drives what
            // happens next.
            if (Controller != null) Controller.Kill();
        }
        /// <summary>
        /// Tries Controller.Quit first and sends the dispose message over TCP only when Quit
        /// returns false; the result is true only if that message was sent, and false when there is
        /// no controller or Quit returned true.
        /// </summary>
        private bool CallDispose(int configID)
        {
            return (Controller != null) ? !Controller.Quit() && SendViaTCP("dispose",configID) : false;
        }
        /// <summary>
        /// The port is 60801 plus the given id, so id 0 gives 60801 and id 3 gives 60804. The
        /// message is written as raw ASCII bytes with no terminator or length prefix, and the
        /// stream and client are closed after that single write.
        /// </summary>
        private bool SendViaTCP(string messageIn, int ConfigID)
        {
            // Messages shorter than two characters are refused without connecting.
            if (messageIn.Length < 2) return false;
            System.Net.Sockets.TcpClient socketForServer;
            System.Net.IPEndPoint serverEndPoint = new System.Net.IPEndPoint(System.Net.IPAddress.Parse("127.0.0.1"), 60801 + ConfigID);
            try
            {
                socketForServer = new System.Net.Sockets.TcpClient();
                socketForServer.Connect(serverEndPoint);
            }
            catch 
            {
                // Any connection failure, such as nothing listening on the port, is reported as
                // false rather than thrown.
                return false;
            }
            System.Net.Sockets.NetworkStream networkStream = socketForServer.GetStream();
            byte[] ba = Encoding.ASCII.GetBytes(messageIn);
            networkStream.Write(ba, 0, ba.Length);
            networkStream.Flush();
            networkStream.Close();
            socketForServer.Close();
            return true;
        }
        #endregion

        /// <summary>
        /// Asks the controller to quit and falls back to Close only when Quit returns false.
        /// </summary>
        public void Close()
        {
            if (Controller != null && !Controller.Quit()) Controller.Close();
        }
        #region Init Methods
        /// <summary>
        /// Must run before Start, Stop or Close do anything: Start dereferences Controller outside
        /// its try block, and the others return early while it is null.
        /// </summary>
        public void Init()
        {
            Controller = new ProcessController();
            Controller.ProcessExited += Controller_ProcessExited;
            Controller.ProcessKilling += Controller_ProcessKilling;
            Controller.ProcessStarted += Controller_ProcessStarted;
            Controller.ProcessStarting += Controller_ProcessStarting;
            Controller.ProcessStopping += Controller_ProcessStopping;
            Controller.Error += new EventHandler(Controller_Error);
        }
        /// <summary>
        /// Forwards the controller's error text as an error message.
        /// </summary>
        protected void Controller_Error(object sender, EventArgs e)
        {
            OnMessage(Controller.ErrorMessage, true, null);
        }


        protected void Controller_ProcessStopping(object sender, EventArgs e)
        {

        }

        protected void Controller_ProcessStarting(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Both flags are set here as well as by Start, so restarts made from the wait thread also
        /// update them.
        /// </summary>
        protected void Controller_ProcessStarted(object sender, EventArgs e)
        {
            OnMessage("Process started.", false, null);
            Runstate =  true;
            IsProcessRunning = true;
        }

        protected void Controller_ProcessKilling(object sender, EventArgs e)
        {

        }
        #endregion

        /// <summary>
        /// The outcome depends on IsRestartRequested at exit time: Stop clears it before killing,
        /// so a stop ends idle, while Restart and the scheduled timer leave it set, so the delay
        /// and restart follow.
        /// </summary>
        protected void Controller_ProcessExited(object sender, EventArgs e, DateTime ExitTime, int ExitCode)
        {
            IsProcessRunning = false;
            Log.Info("Controller_ProcessExited","Process [" + Description + "] exited @ [" + ExitTime.ToString("dd.MM.yyyy HH:mm:ss.fff")+ "] with Code [" + ExitCode + "]");
            OnMessage("Process [" + Description + "] exited [" + ExitCode + "].", false, null);
            // Drops a cancel that Stop signalled while no wait was pending.
            RestartCancelEvent.Reset();
            if (IsRestartRequested)
            {
                OnMessage("Waiting [" + RestartDelay.TotalSeconds + "] seconds before restart.", false, null);
                Log.Info("Controller_ProcessExited", "Waiting [" + RestartDelay.TotalSeconds + "] seconds before restart.");
                Begin_WaitForRestart();
            }
            else Runstate = false;

        }

        /// <summary>
        /// Custom accessors over the private onMessage delegate; handlers are not guarded, so an
        /// exception in one reaches whichever thread raised the message, including the wait and
        /// timer threads.
        /// </summary>
        public event MessageEventHandler Message { add { onMessage += value; } remove { onMessage -= value; } }
        protected void OnMessage(string message, bool error, Exception ex)
        {
            if (onMessage != null) onMessage(this, EventArgs.Empty, message, error, ex);
        }
        public delegate void MessageEventHandler(object sender, EventArgs e, string message, bool error, Exception ex);
        MessageEventHandler onMessage;

        /// <summary>
        /// Kills every process matching processName in two passes, once by the name without
        /// extension and once by the full file name, reporting each non-empty pass as an error
        /// message.
        /// </summary>
        [Obsolete]
        private void CleanSweep()
        {
            string processToClean = Path.GetFileNameWithoutExtension(processName);
            Process[] processList = Process.GetProcessesByName(processToClean);
            for (int i = 0; i < processList.Length; i++)
            {
                processList[i].Kill();
                processList[i] = null;
            }
            if (processList.Length > 0)
            {
                Log.Info("CleanSweap", "Killed [" + processList.Length + "] Zombies [" + processToClean + "].");
                OnMessage("Killed [" + processList.Length + "] already running [" + processToClean + "]", true, null);
            }

            processToClean = Path.GetFileName(processName);
            processList = Process.GetProcessesByName(processToClean);
            for (int i = 0; i < processList.Length; i++)
            {
                processList[i].Kill();
                processList[i] = null;
            }
            if (processList.Length > 0)
            {
                Log.Info("CleanSweap", "Killed [" + processList.Length + "] Zombies [" + processToClean + "].");
                OnMessage("Killed [" + processList.Length + "] already running [" + processToClean + "]", true, null);
            }
        }
        /// <summary>
        /// Same sequence as Start(bool) for the unsuffixed folder, but without copying Description
        /// to the controller or logging the file name.
        /// </summary>
        [Obsolete]
        public bool Start()
        {
            bool ok;
            #region Start ProcessUI
            lock (this)
            {
                ProcessStartInfo info = new ProcessStartInfo(ProcessPath + @"\" + processName);
                info.CreateNoWindow = true;
                info.WorkingDirectory = ProcessPath;
                info.Arguments = ProcessArguments;
                Controller.StartInfo = info;
                IsRestartRequested = true;
                ok = false;
                try
                {
                    ok = Controller.Start();
                }
                catch (Exception ex)
                {
                    Log.Error("StartingProcess", ex.Message);
                }
                if (ok && RestartMode >= 0)
                {
                    if (RestartTimer != null) RestartTimer.Dispose();
                    RestartTimer = new Timer(RestartCallback);
                    Schedule();
                }
                IsProcessRunning = ok;
                return ok;
            }
            #endregion
        }
        /// <summary>
        /// Launches processName from ProcessPath, or from ProcessPath with 64 appended when x64 is
        /// true, using that folder as the working directory; for ProcessPath bin and x64 true it
        /// runs bin64\ followed by processName.
        /// </summary>
        public bool Start(bool x64)
        {
            bool ok;
            #region Start ProcessUI
            lock (this)
            {
                ProcessStartInfo info = new ProcessStartInfo(ProcessPath + (x64 ? "64" : "") + @"\" + processName);
                info.CreateNoWindow = true;
                info.WorkingDirectory = ProcessPath + (x64 ? "64" : "");
                info.Arguments = ProcessArguments;
                Controller.StartInfo = info;
                // Re-enabled here so a manager stopped earlier restarts after its next exit.
                IsRestartRequested = true;
                Controller.ProcessDescription = Description;
                Log.Info("Start", "Starting: " + Controller.StartInfo.FileName);
                ok = false;
                try
                {
                    ok = Controller.Start();
                }
                catch (Exception ex)
                {
                    Log.Error("StartingProcess", ex.Message);
                }
                // A fresh timer replaces and disposes the previous one on every successful start and
                // Schedule then reuses it; a failed start schedules nothing.
                if (ok && RestartMode >= 0)
                {
                    if (RestartTimer != null) RestartTimer.Dispose();
                    RestartTimer = new Timer(RestartCallback);
                    Schedule();
                }
                // Failures thrown by Controller.Start are logged and returned as false, not
                // rethrown.
                IsProcessRunning = ok;
                return ok;
            }
            #endregion
        }

        /// <summary>
        /// Clears IsRestartRequested first so the exit caused by the kill does not restart; when no
        /// process is running it cancels a pending delayed restart instead.
        /// </summary>
        public void Stop()
        {
            lock (this)
            {
                if (Controller == null) return;
                IsRestartRequested = false;
                if (ProcessRunning) TakeDown();
                else Cancel_WaitForRestart();
            }
        }
        ProcessController Controller;
        Timer RestartTimer;
        Timer ResponsiveTimer;
        AutoResetEvent RestartCancelEvent = new AutoResetEvent(false);
        /// <summary>
        /// Kills the running process and relies on the exit handler's delayed restart, so the new
        /// instance appears only after RestartDelay.
        /// </summary>
        public void Restart()
        {
            IsRestartRequested = true;
            lock (this)
                TakeDown();
        }

        /// <summary>
        /// Assigning a different value stores it under the lock and recomputes the next schedule at
        /// once; an equal value does nothing.
        /// </summary>
        public DateTime RestartPattern { get { return RestartMask; } set { if (RestartMask != value) { lock (this) { RestartMask = value; Schedule(); } } } }
        bool IsRestartWeekly = false;
        /// <summary>
        /// Changing the value triggers Schedule; assigning the current value does nothing.
        /// </summary>
        public bool RestartWeekly { get { return IsRestartWeekly; } set { if (IsRestartWeekly != value) { IsRestartWeekly = value; Schedule(); } } }
        bool IsProcessRunning = false;

        #region Event Control
        #region Status: Runstate, ProcessRunning, ProcessNotRunning
        bool IsRunstate;
        public event EventHandler RunStateChanged;
        protected void OnRunStateChanged()
        {
            if (RunStateChanged != null) RunStateChanged(this, EventArgs.Empty);
        }
        /// <summary>
        /// The private setter raises RunStateChanged only on an actual change, so repeated
        /// assignments of the same value stay silent.
        /// </summary>
        public bool Runstate { get { return IsRunstate; } private set { if (IsRunstate != value) { IsRunstate = value; OnRunStateChanged(); } } }
        public string ProcessName { get { return processName; } set { processName = value; } }
        /// <summary>
        /// A non-empty path creates a new IntermissionHandler and stores the path; null or empty
        /// removes the handler and clears the path.
        /// </summary>
        public string BatchPath {get{ return batchPath;} 
                            set { 
                                    if (value==null) 
                                    { 
                                        Intermission = null; 
                                        batchPath = string.Empty;
                                        return; 
                                    } 
                                    else if(value != string.Empty) {
                                        Intermission=new IntermissionHandler(value);
                                        batchPath=value;
                                    }else {
                                        Intermission=null;
                                        batchPath = string.Empty;
                                    }
                                }}
        /// <summary>
        /// Reflects IsProcessRunning, which Start, the started handler and the exit handler keep
        /// current.
        /// </summary>
        public bool ProcessRunning { get { return IsProcessRunning; } }
        public bool ProcessNotRunning { get { return !ProcessRunning; } }
        IntermissionHandler Intermission=null;
        #endregion
        #endregion

        /// <summary>
        /// Each wait reads this value when it begins, so a change does not shorten a wait already
        /// in progress.
        /// </summary>
        public TimeSpan RestartDelay { get { return RestartDelayTime; } set { lock (this) { RestartDelayTime = value; } } }
        TimeSpan RestartDelayTime = TimeSpan.FromSeconds(30);
    }
}
