// Stand-in for the app's crash report events (Amazon.Fuel.Common.Logging.Events): a Serilog event that Log.Write takes.
using System;
using System.Collections.Generic;
using Amazon.Fuel.Common.Contracts;
using Serilog.Events;
using Serilog.Parsing;

namespace Amazon.Fuel.Common.Logging.Events
{
    public enum CrashScope
    {
        Game
    }

    public enum CrashType
    {
        NotFoundException
    }

    public static class ProcessLaunchFailedReportEvent
    {
        private static readonly MessageTemplate Template = new MessageTemplateParser().Parse(
            "{CrashScope} {CrashType}: launching {Executable} in {InstallDir} failed for {GameProductId} ({GameSdsVersionId})");

        /// <summary>
        /// osDriver is not used; the event always has Error level and the local current time.
        /// </summary>
        public static LogEvent Create(CrashScope scope, CrashType type, Exception exception, string installDir, string executable,
            IOSDriver osDriver, string gameProductId = null, string gameSdsVersionId = null)
        {
            var properties = new List<LogEventProperty>
            {
                new LogEventProperty("CrashScope", new ScalarValue(scope)),
                new LogEventProperty("CrashType", new ScalarValue(type)),
                new LogEventProperty("InstallDir", new ScalarValue(installDir)),
                new LogEventProperty("Executable", new ScalarValue(executable)),
                new LogEventProperty("GameProductId", new ScalarValue(gameProductId)),
                new LogEventProperty("GameSdsVersionId", new ScalarValue(gameSdsVersionId))
            };
            return new LogEvent(DateTimeOffset.Now, LogEventLevel.Error, exception, Template, properties);
        }
    }
}
