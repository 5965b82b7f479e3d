/*
 * Sends tagged debug text to the trace listeners through one static call.
 */
using System.Diagnostics;

namespace ComLib
{
    public class DebugMessage
    {
        /// <summary>One trace line, "[category] message".</summary>
        public static void Write(string category, string message)
        {
            // A null category or message concatenates as empty, so (null, "x") gives "[] x".
            Trace.WriteLine("[" + category + "] " + message);
        }
    }
}
