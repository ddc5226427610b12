// Stand-in for the maker's shared log library: writes each entry as one plain line to standard
// error. Only the members that BSPSpire uses.
using System;

namespace Obdalia.Int.Pub.Log
{
    public class LogMgr
    {
        public void LogMessage(string message)
        {
            Write(message);
        }

        public void LogException(Exception ex)
        {
            Write(ex.GetType().Name + ": " + ex.Message);
        }

        public void LogMethodStarted(string className, string methodName, params object[] args)
        {
            Write("Started " + className + "." + methodName + "(" + string.Join(", ", args) + ")");
        }

        public void LogMethodEnded(string className, string methodName, params object[] args)
        {
            Write("Ended " + className + "." + methodName + "(" + string.Join(", ", args) + ")");
        }

        private static void Write(string entry)
        {
            Console.Error.WriteLine(DateTime.Now.ToString("s") + " " + entry.Replace("\r", "").Replace("\n", " "));
        }
    }
}
