/*
 * Writes method entry and exit lines to Trace when the "IWTrace" switch from the application's
 * configuration is set to Verbose. Callers in this library check IsEntryEnabled and IsExitEnabled
 * before calling in.
 */
using System;
using System.Diagnostics;
using System.Reflection;

namespace MinoTia.Tracing
{
    public static class IWTrace
    {
        static readonly TraceSwitch traceSwitch = new TraceSwitch("IWTrace", "Method entry and exit tracing");

        public static bool IsEntryEnabled
        {
            get { return traceSwitch.TraceVerbose; }
        }

        public static bool IsExitEnabled
        {
            get { return traceSwitch.TraceVerbose; }
        }

        public static void Entry(MethodBase method, DateTime start)
        {
            Trace.WriteLine("Entry " + method.DeclaringType.Name + "." + method.Name);
        }

        public static void Exit(MethodBase method, DateTime end, DateTime start)
        {
            // Elapsed time is printed in milliseconds as end minus start, which is why the end
            // time is passed first.
            Trace.WriteLine("Exit " + method.DeclaringType.Name + "." + method.Name + " " + (end - start).TotalMilliseconds + " ms");
        }
    }
}
