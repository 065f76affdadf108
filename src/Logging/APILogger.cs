using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;

namespace RALMEDEX.Utilities.Logging
{
    /// <summary>
    /// The library's log: each entry is one line written through System.Diagnostics.Trace, so
    /// whatever trace listeners the caller has set up receive it.
    /// </summary>
    public static class APILogger
    {
        private static void Write(string entry)
        {
            Trace.WriteLine(string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1}", DateTime.Now, entry.Replace(Environment.NewLine, " | ")));
        }

        /// <summary>
        /// Logs every argument on one line, separated by spaces.
        /// </summary>
        public static void Log(params object[] args)
        {
            Write(string.Join(" ", args.Select(arg => arg == null ? "null" : arg.ToString())));
        }

        public static void LogString(string message)
        {
            Write(message);
        }

        public static void LogException(Exception ex)
        {
            Write(ex.ToString());
        }

        /// <summary>
        /// The name of the method that calls this one.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetCurrentMethod()
        {
            var method = new StackTrace().GetFrame(1).GetMethod();
            return method.DeclaringType.Name + "." + method.Name;
        }
    }
}
