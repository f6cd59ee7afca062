/*
 * Passes every log entry unchanged to the SDK Logger, by default as Information and without the
 * Windows event log.
 */
using Mcms.Sdk.Log;

namespace JALNOREL.talnovio.Core
{
    public class MLog
    {

        public static void Add(string targetResource, string eventCode, string eventDetails, bool allowWindowsEventLog = false, string type = "Information")
        {
            Logger.Add(targetResource, eventCode, eventDetails, allowWindowsEventLog, type);
        }
    }
}
