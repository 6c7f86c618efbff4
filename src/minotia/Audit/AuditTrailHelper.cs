/*
 * Records a user login as one audit line on System.Diagnostics.Trace under the category "Audit".
 * The line is wrapped in the same entry and exit tracing that IWTrace gives the library's other
 * methods. The outcome enum is printed by its name, so a failure appears as
 * outcome=SeriousFailure, which is what log readers and tests search for.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using MinoTia.Tracing;

namespace MinoTia.Security.Audit.Message
{
    // RFC 3881 event outcome codes
    public enum EventIdentificationTypeEventOutcomeIndicator
    {
        Success = 0,
        SeriousFailure = 8
    }
}

namespace MinoTia.Security.Audit.CodeSystem
{
    public enum SrvID
    {
        Security
    }
}

namespace MinoTia.Security.Audit
{
    public static class AuditTrailHelper
    {
        public static void LogUserLogin(string userName, Message.EventIdentificationTypeEventOutcomeIndicator outcome, CodeSystem.SrvID service)
        {
            DateTime start = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled)
            {
                IWTrace.Entry(MethodInfo.GetCurrentMethod(), start);
            }
            try
            {
                // The timestamp is the entry time in round-trip ("o") format, and Trace listeners
                // show the "Audit" category in front of the message.
                Trace.WriteLine(String.Format("{0:o} login user={1} outcome={2} service={3}", start, userName, outcome, service), "Audit");
            }
            finally
            {
                if (IWTrace.IsExitEnabled)
                {
                    IWTrace.Exit(MethodInfo.GetCurrentMethod(), DateTime.UtcNow, start);
                }
            }
        }
    }
}
