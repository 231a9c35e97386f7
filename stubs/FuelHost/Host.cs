// Stand-in for the Amazon Games app's start-up: creates the stand-in services from a library file and joins LauncherServices to them.
using Amazon.Fuel.Common.Contracts;
using Amazon.Fuel.Plugin.AmazonGamesSDKInteractions;
using Amazon.Fuel.Plugin.GameSessionStorage;
using Amazon.Fuel.Plugin.Launcher.Models;
using Amazon.Fuel.SoftwareDistributionService.Client;

namespace FuelHost
{
    public class Host
    {
        private readonly object _replacement;

        /// <summary>
        /// Joins the plug-in to the stand-ins; a replacement, when given, serves in place of each stand-in whose contract it implements.
        /// </summary>
        public Host(string libraryPath, object replacement = null)
        {
            _replacement = replacement;
            Library = new Library(libraryPath);
            var values = new AppValues();
            Launcher = new LauncherServices(Pick<IAppPathResolver>(values), null, Pick<IMessengerHub>(Hub),
                Pick<IMetricsPlugin>(Metrics), Pick<IEntitlementsDatabase>(Library), null,
                Pick<ILibraryPlugin>(Library), Pick<IProcessLauncher>(new ProcessLauncher()), Pick<ILaunchConfigProvider>(new LaunchConfigProvider()),
                Pick<IShortcutManager>(values),
                null, Pick<IAmazonUserProfileStorage>(Library),
                Pick<IGameSessionStorage>(Sessions), Pick<IOSServicesDriver>(Power), Pick<IInstalledGamesNotElevated>(Library),
                Pick<ISoftwareDistributionServiceClient>(Library), Pick<IAmazonGamesSDKInteractions>(Sdk));
        }

        public ILauncherServices Launcher { get; }
        public Library Library { get; }
        public MessengerHub Hub { get; } = new MessengerHub();
        public Metrics Metrics { get; } = new Metrics();
        public GameSessionStore Sessions { get; } = new GameSessionStore();
        public SdkInteractions Sdk { get; } = new SdkInteractions();
        public OSServices Power { get; } = new OSServices();

        private T Pick<T>(T standIn)
        {
            return _replacement is T replacement ? replacement : standIn;
        }
    }
}
