using System;
using System.Diagnostics;

namespace SolneDor.ServerExtensionProcessController
{
    /// <summary>
    /// Exit callback carrying the exit time and code; both fall back to MinValue and 0 when they
    /// could not be read.
    /// </summary>
    public delegate void ProcessExitHandler(object sender, EventArgs e, DateTime exitTime, Int32 exitCode);

    /// <summary>
    /// Defines the Methods to be implemented by the ProcessController.
    /// </summary>
    public interface IProcessController
    {
        #region Properties

        /// <summary>
        /// Gets or sets the description of the process and the StartInfo 
        /// which is used to start it.
        /// </summary>
        string ProcessDescription { set; get; }
        /// <summary>
        /// Must be set before Start; the implementation throws without it and forces error
        /// redirection onto it.
        /// </summary>
        ProcessStartInfo StartInfo { set; get; }


        /// <summary>
        /// Indicates whether the process is responsive.
        /// </summary>
        bool IsResponsive { get; }

        /// <summary>
        /// The Error Message
        /// </summary>
        string ErrorMessage { get; }

        #endregion

        #region Events

        event System.EventHandler ProcessStarting;
        event System.EventHandler ProcessStarted;
        event System.EventHandler ProcessStopping;
        event System.EventHandler ProcessKilling;

        event System.EventHandler Error;
        /// <summary>
        /// Raised once per process exit, after the controller has released the exited process, so
        /// Start may be called from the handler.
        /// </summary>
        event ProcessExitHandler ProcessExited;

        #endregion

        #region Methods

        /// <summary>
        /// Starts the associated process.
        /// </summary>
        bool Start();

        /// <summary>
        /// Terminates the associated process.
        /// </summary>
        bool Quit();

        /// <summary>
        /// Terminates the process at once; the exit is reported through ProcessExited.
        /// </summary>
        void Kill();

        void Close();

        #endregion
    }
}
