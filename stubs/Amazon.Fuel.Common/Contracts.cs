// Stand-in for the app's service contracts (Amazon.Fuel.Common.Contracts): only the members that the Launcher plug-in calls.
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Amazon.Fuel.Common.Configuration;
using Amazon.Fuel.Common.Data;
using Clients.Amazon.SushiEel.Model.Event;

namespace Amazon.Fuel.Common.Contracts
{
    public interface ILauncherServices
    {
        Game ValidateEntitlement(ProductId productId);
        Task<GameProductInfo> TryGetCachedEntitlementAsync(ProductId pid, bool updateCacheOnMiss = true, bool updateCacheOnHit = false);
        bool IsRunning(ProductId productId);
        Task<ELaunchProductResult> LaunchProduct(ProductId productId, string[] productArgs, bool productArgsIgnoreAppCfg,
            bool checkForUpdates, string developerDir = null);
        void OnProductProcessFinished(ProductId pid);
        void SendFuelLauncherActionEvent(ProductId adgProductId, string productTitle, string sdsVersionId,
            AGSLauncherEventType actionType, string sessionId, string detail = null, float value = 0);
    }

    public interface ILibraryPlugin
    {
        Task UpdateEntitledGamesList();
        Game GetGame(ProductId productId);
        GameInstallInfo GetGameInstallInfo(ProductId productId);
    }

    public interface IEntitlementsDatabase
    {
        GameProductInfo Get(ProductId productId);
        Task SyncGoods();
    }

    public interface IProcessLauncher
    {
        bool IsRunning(string path);
        bool TryKillSuspendedProcesses(string path);
        LaunchResult LaunchGame(string sdkLocation, string installDir, LaunchConfig config, string gameSession,
            string[] productArgs, bool productArgsIgnoreAppCfg);
        Task TryWaitOnProcessMainWndAndFocusAsync(Process process);
    }

    public interface ILaunchConfigProvider
    {
        LaunchConfig GetLaunchConfig(string dir, string fileName);
    }

    public interface IMessengerHub
    {
        void Publish<T>(T message);

        /// <summary>
        /// Calls the handler for each message of type T published from now on, until the returned object is disposed.
        /// </summary>
        IDisposable Subscribe<T>(Action<T> handler);
    }

    public interface IMetricsPlugin
    {
        void AddCounter(string source, string name);
        void AddAvailabilityValue(string source, string name, bool value = true, bool sampleIndividual = false);
        void AddDiscreteValue(string source, string name, int value, string pivot = null, string pivotValue = null);
        void SendSushiEelEvent(AGSLauncherEventData eventData);
    }

    public interface IInstalledGamesNotElevated
    {
        Task<ECheckUpToDateResult> CheckUpToDateByInstallInfo(GameInstallInfo installInfo, ERetrieveVersionCondition condition);
    }

    public interface IAmazonUserProfileStorage
    {
        AmazonUserProfile GetUserProfile();
    }

    public interface IOSServicesDriver
    {
        void PreventSleep();
        void AllowSleep();
    }

    public interface IShortcutManager
    {
        string ShortcutName();
    }

    public interface IAppPathResolver
    {
        string SdkLocation { get; }
    }

    public interface IAppInfo
    {
        string Version { get; }
    }

    public interface IOSDriver
    {
    }

    public interface IClock
    {
    }

    public interface IEntitlementPlugin
    {
    }
}
