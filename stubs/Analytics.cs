// Stand-in for the outside analytics library, which is not served: it writes each event, with the
// first count properties, as one line to standard output instead of sending it.
using System;
using System.Collections.Generic;

namespace Analytics
{
    public struct AnalyticsProperty
    {
        public string propertyName;
        public string propertyValue;
    }

    public static class GalretiaAnalyticsConst
    {
        public const string CATEGORY_SESSION = "Session";
        public const string ACTION_TERMINATION = "Termination";
    }

    public class GalretiaAnalytics
    {
        private static readonly GalretiaAnalytics analytics = new GalretiaAnalytics();

        public static GalretiaAnalytics GetAnalytics()
        {
            return analytics;
        }

        public void LogEventWithProperties(string category, string action, string label, int value, AnalyticsProperty[] properties, int count, bool sendNow)
        {
            var named = new List<string>();
            for (int i = 0; i < count; i++)
            {
                named.Add(properties[i].propertyName + "=" + properties[i].propertyValue);
            }
            Console.WriteLine("Analytics event {0}/{1} label={2} value={3}: {4}", category, action, label, value, string.Join(", ", named));
        }
    }
}
