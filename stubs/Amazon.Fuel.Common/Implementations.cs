// Stand-in for the app's implementations (Amazon.Fuel.Common.Implementations): the running app's version.
using System.Reflection;
using Amazon.Fuel.Common.Contracts;

namespace Amazon.Fuel.Common.Implementations
{
    public class AppInfo : IAppInfo
    {
        public string Version => (Assembly.GetEntryAssembly() ?? typeof(AppInfo).Assembly).GetName().Version?.ToString();
    }
}
