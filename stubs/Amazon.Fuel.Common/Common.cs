// Stand-in for the app's common root namespace (Amazon.Fuel.Common): this machine's device id.
using System;

namespace Amazon.Fuel.Common
{
    public static class DeviceInfo
    {
        public static string DSN => Environment.MachineName;
    }
}
