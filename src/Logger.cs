using System;

namespace SolneDor.Base
{
    /// <summary>
    /// Hands out the logger for a type.
    /// </summary>
    public static class LoggerFactory
    {
        public static Logger GetLogger(Type type)
        {
            return new Logger(type);
        }
    }

    /// <summary>
    /// Writes one line per call to standard error: time, level, type name, method and message.
    /// </summary>
    public class Logger
    {
        private readonly string TypeName;

        internal Logger(Type type)
        {
            this.TypeName = type.Name;
        }

        public bool IsInfoEnabled()
        {
            return true;
        }

        public void Debug(string method, string message) { Write("DEBUG", method, message); }
        public void Info(string method, string message) { Write("INFO", method, message); }
        public void Warn(string method, string message) { Write("WARN", method, message); }
        public void Error(string method, string message) { Write("ERROR", method, message); }

        private void Write(string level, string method, string message)
        {
            Console.Error.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + level + " " + TypeName + "." + method + ": " + message);
        }
    }
}
