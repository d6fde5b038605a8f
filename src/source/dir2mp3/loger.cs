/*
 * Writes log lines to the console through one shared instance; each level method hands its level
 * name to Write, which prefixes local time with milliseconds and the bracketed level.
 */
using System;
namespace loggers
{
    /// <summary>
    /// console logger: one line a call, with time, level and message
    /// </summary>
    public class loger
    {
        /// <summary>
        /// Created once at type initialization, so Instance always returns this same object.
        /// </summary>
        private static readonly loger instance = new loger();
        public static loger Instance
        {
            get { return instance; }
        }
        public void Debug(string msg) { Write("DEBUG", msg); }
        public void Info(string msg) { Write("INFO", msg); }
        public void Warn(string msg) { Write("WARN", msg); }
        public void Error(string msg) { Write("ERROR", msg); }
        private void Write(string level, string msg)
        {
            // Goes to whatever writer Console.SetOut last installed.
            Console.WriteLine(string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}", DateTime.Now, level, msg));
        }
    }
}
