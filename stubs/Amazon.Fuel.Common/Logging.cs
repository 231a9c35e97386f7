// Stand-in for the app's logging helper (Amazon.Fuel.Logging): writes through Serilog's static Log with the data as a structured property.
using System;
using Serilog;

namespace Amazon.Fuel.Logging
{
    public static class FuelLog
    {
        private const string Template = "{Message:l} {@Data}";

        public static void Info(string message, object data)
        {
            Log.Information(Template, message, data);
        }

        public static void Error(string message, object data)
        {
            Log.Error(Template, message, data);
        }

        public static void Error(Exception exception, string message, object data)
        {
            Log.Error(exception, Template, message, data);
        }
    }
}
