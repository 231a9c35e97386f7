// Stand-in for the launcher event model of Amazon's analytics client (Clients.Amazon.SushiEel.Model.Event).
using System;

namespace Clients.Amazon.SushiEel.Model.Event
{
    public enum AGSLauncherEventType
    {
        LaunchGameLauncherStart,
        LaunchGameLauncherSuccess,
        LaunchGameLauncherCanceled,
        LaunchGameLaunchError
    }

    public class AGSLauncherEventData
    {
        public AGSLauncherEventData(string dsn, string customerId, DateTime timestamp, string productId, string productTitle,
            string sdsVersionId, AGSLauncherEventType actionType, string sessionId, string appVersion, string detail, float value)
        {
            Dsn = dsn;
            CustomerId = customerId;
            Timestamp = timestamp;
            ProductId = productId;
            ProductTitle = productTitle;
            SdsVersionId = sdsVersionId;
            ActionType = actionType;
            SessionId = sessionId;
            AppVersion = appVersion;
            Detail = detail;
            Value = value;
        }

        public string Dsn { get; }
        public string CustomerId { get; }
        public DateTime Timestamp { get; }
        public string ProductId { get; }
        public string ProductTitle { get; }
        public string SdsVersionId { get; }
        public AGSLauncherEventType ActionType { get; }
        public string SessionId { get; }
        public string AppVersion { get; }
        public string Detail { get; }
        public float Value { get; }
    }
}
