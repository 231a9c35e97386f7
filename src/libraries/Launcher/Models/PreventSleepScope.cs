using System;
using Amazon.Fuel.Common.Contracts;

namespace Amazon.Fuel.Plugin.Launcher.Models
{
    /// <summary>
    /// Keeps the machine awake for the lifetime of this object and allows sleep again on disposal.
    /// </summary>
    public class PreventSleepScope : IDisposable
    {
        private readonly IOSServicesDriver _osServicesDriver;

        /// <summary>
        /// Enters a scope that prevents PC from sleeping until this object is disposed.
        /// </summary>
        public PreventSleepScope(IOSServicesDriver osServicesDriver)
        {
            _osServicesDriver = osServicesDriver;
            _osServicesDriver.PreventSleep();
        }

        public void Dispose()
        {
            // This runs on every call, so disposing twice calls AllowSleep twice.
            _osServicesDriver.AllowSleep();
        }
    }
} 
