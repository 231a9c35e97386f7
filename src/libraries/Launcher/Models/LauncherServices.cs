/*
 * Launches installed games and tracks their game sessions. LaunchProduct runs a fixed sequence: it
 * finds the entitlement (with one server sync on a miss), checks the install and optionally
 * whether an update is available, reads the install's fuel.json launch config, creates a game
 * session and starts the main executable. Each of its outcomes then passes through
 * completeLaunchProduct, which records metrics, sends an analytics event, logs, and publishes a
 * failure message. The _pidToGameSession map links a launch to OnProductProcessFinished, which
 * ends that session later. IsRunning reads the same launch config to find the main executable.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Amazon.Fuel.Common;
using Amazon.Fuel.Common.Configuration;
using Amazon.Fuel.Common.Constants;
using Amazon.Fuel.Common.Contracts;
using Amazon.Fuel.Common.Data;
using Amazon.Fuel.Common.Implementations;
using Amazon.Fuel.Common.Logging.Events;
using Amazon.Fuel.Common.Utilities;
using Amazon.Fuel.Logging;
using Amazon.Fuel.Plugin.Launcher.Messages;
using Amazon.Fuel.Plugin.GameSessionStorage;
using Amazon.Fuel.Plugin.AmazonGamesSDKInteractions;
using Amazon.Fuel.SoftwareDistributionService.Client;
using Amazon.Fuel.SoftwareDistributionService.Model;
using Clients.Amazon.SushiEel.Model.Event;
using Serilog;


namespace Amazon.Fuel.Plugin.Launcher.Models {
    /// <summary>
    /// Exception for failure in launcher services 
    /// </summary>
    public class LauncherServicesException : Exception
    {
        /// <summary>
        /// Instantiates a new instance of LauncherServicesException with provided messaage and inner exception
        /// </summary>
        /// <param name="message">The message describing the exception</param>
        /// <param name="inner">The inner exception</param>
        public LauncherServicesException(string message, Exception inner) : base(message, inner)
        {
        }
        /// <summary>
        /// Variant for failures that have no underlying exception to wrap.
        /// </summary>
        public LauncherServicesException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// Defines methods to launch and get the current status of an installed product.
    /// </summary>
    public class LauncherServices : ILauncherServices
    {
        private readonly ILibraryPlugin _library;
        private readonly IOSDriver _osDriver;
        private readonly IAppPathResolver _pathResolver;
        private readonly IMessengerHub _msg;
        private readonly IMetricsPlugin _metrics;
        private readonly IEntitlementsDatabase _entitlementDb;
        private readonly IEntitlementPlugin _entitlementPlugin;
        private readonly IProcessLauncher _processLauncher;
        private readonly ILaunchConfigProvider _launchConfig;
        private readonly IShortcutManager _shortcutManager;
        private readonly IOSServicesDriver _osServicesDriver;
        private readonly IClock _clock;
        private readonly IAmazonUserProfileStorage _amazonUserProfileStorage;
        private readonly IGameSessionStorage _gameSessionStorage;
        private readonly ISoftwareDistributionServiceClient _softwareDistributionServiceClient;
        private readonly IAmazonGamesSDKInteractions _amazonGamesSDKInteractions;
        private readonly IInstalledGamesNotElevated _install;
        /// <summary>
        /// Created here rather than injected; only its Version is read, to stamp each analytics
        /// event.
        /// </summary>
        private readonly IAppInfo _appInfo = new AppInfo();

        /// <summary>
        /// Maps a product id string to the game session id created for its latest launch.
        /// CreateGameSession writes it, and OnProductProcessFinished reads and removes it.
        /// </summary>
        private Dictionary<string, string> _pidToGameSession = new Dictionary<string, string>();

        /// <summary>
        /// Constructor for LauncherServices
        /// </summary>
        /// <param name="pathResolver">IAppPathResolver that is used to determine paths to games</param>
        /// <param name="osDriver">IOSDriver that is used for os type</param>
        /// <param name="hub">IMessengerHub used for messaging</param>
        public LauncherServices(IAppPathResolver pathResolver, IOSDriver osDriver, IMessengerHub hub, 
            IMetricsPlugin metrics, IEntitlementsDatabase entitlementDb, IEntitlementPlugin entitlementPlugin,
            ILibraryPlugin library, IProcessLauncher processLauncher, ILaunchConfigProvider launchConfig, 
            IShortcutManager shortcutManager,
            IClock clock, IAmazonUserProfileStorage amazonUserStoragePlugin,
            IGameSessionStorage gameSessionStorage, IOSServicesDriver osServicesDriver, IInstalledGamesNotElevated install, 
            ISoftwareDistributionServiceClient softwareDistributionServiceClient, IAmazonGamesSDKInteractions amazonGamesSDKInteractions)
        {
            _pathResolver = pathResolver;
            _osDriver = osDriver;
            _msg = hub;
            _metrics = metrics;
            _library = library;
            _entitlementDb = entitlementDb;
            _entitlementPlugin = entitlementPlugin;
            _processLauncher = processLauncher;
            _launchConfig = launchConfig;
            _shortcutManager = shortcutManager;
            _clock = clock;
            _amazonUserProfileStorage = amazonUserStoragePlugin;
            _gameSessionStorage = gameSessionStorage;
            _osServicesDriver = osServicesDriver;
            _install = install;
            _softwareDistributionServiceClient = softwareDistributionServiceClient;
            _amazonGamesSDKInteractions = amazonGamesSDKInteractions;
        }

        /// <summary>
        /// Refreshes the entitled games list and returns the game for the given product
        /// </summary>
        /// <param name="productId">ProductId of the game that is being looked for</param>
        public Game ValidateEntitlement(ProductId productId)
        {
            // Wait() blocks the calling thread until the entitled list update finishes, so GetGame
            // below reads the refreshed list. A failed update surfaces here as an
            // AggregateException.
            _library.UpdateEntitledGamesList().Wait();
            return _library.GetGame(productId);
        }

        public async Task<GameProductInfo> TryGetCachedEntitlementAsync(ProductId pid, bool updateCacheOnMiss = true, bool updateCacheOnHit = false)
        {
            GameProductInfo entitlement = _entitlementDb.Get(pid);
            // Chooses whether to sync from whether the local lookup hit. With the defaults, a miss
            // syncs and retries once, while a hit returns the cached value without any network
            // call.
            bool sync = entitlement == null ? updateCacheOnMiss : updateCacheOnHit;
            if (sync)
            {
                await _entitlementDb.SyncGoods();
                // Re-reads after the sync. If the synced goods still lack the product, the result
                // is null.
                entitlement = _entitlementDb.Get(pid);
            }

            return entitlement;
        }

        /// <summary>
        /// Determines if the given product is currently running.
        /// </summary>
        /// <param name="productId"></param>
        /// <returns>True if the product is currently running</returns>
        public bool IsRunning(ProductId productId)
        {
            var install = _library.GetGameInstallInfo(productId);
            if (install == null)
            {
                Log.Error(
                    $"[LaunchGame.IsRunning] Unable to get Install Inforamation for {productId}");
                return false;
            }

            var installDir = install.InstallDirectory;
            // The install directory's fuel.json says which command is the game's main executable.
            // Without it there is nothing to check, so the method reports not running.
            var config = _launchConfig.GetLaunchConfig(installDir, "fuel.json");
            if (config == null)
            {
                Log.Error(
                    $"[LaunchGame.IsRunning] Unable to get Install Inforamation for {productId} from {installDir}");
                return false;
            }

            if (config.Main == null)
            {
                Log.Error($"[LaunchGame.IsRunning] {productId} in {installDir} has no Main!");
                return false;
            }

            // The process check matches on the full path of the main command inside the install
            // directory.
            var main = Path.Combine(installDir, config.Main.Command);
            if (_processLauncher.IsRunning(main))
            {
                // For games flagged kill_if_suspended, suspended instances are killed first and
                // the state is re-queried. A game left only in a suspended state then reports as
                // not running.
                if (config.Flags.Contains("kill_if_suspended"))
                {
                    var killed = _processLauncher.TryKillSuspendedProcesses(main);
                    Log.Information($"Killed any suspended threads '{main}', result '{killed}'");
                    return _processLauncher.IsRunning(main);
                }
                return true;
            }
            return false;
        }
      

        /// <summary>
        /// Single exit point for LaunchProduct. It records metrics, sends the analytics event,
        /// logs, and for non-cancel failures publishes MessageLaunchProductFailed. It returns the
        /// result unchanged so callers can write return completeLaunchProduct(...).
        /// </summary>
        private ELaunchProductResult completeLaunchProduct(ProductId productId, ELaunchProductResult result, string sessionId)
        {
            // Install info is read again at completion, so the event's version and title reflect
            // the state at that moment. A null result leaves both null.
            var installInfo = _library?.GetGameInstallInfo(productId);
            string sdsVersionId = installInfo?.InstallVersion;
            string gameTitle = installInfo?.ProductTitle;

            // Every outcome is counted under a name built from the prefix plus the enum name, for
            // example the prefix followed by NotEntitled.
            _metrics.AddCounter(MetricStrings.SOURCE_LaunchGame, MetricStrings.METRIC_PREFIX_LaunchProductResult + result.ToString());

            // Availability accounting differs by outcome. Success counts as available on both
            // availability metrics. NotUpToDate only bumps the expected-failure counters and sends
            // no event. Cancel lowers only the including-expected-failures metric. Every other
            // result is split by IsUnexpectedFailure.
            switch ( result )
            {
                case ELaunchProductResult.Success:
                    _metrics.AddAvailabilityValue(MetricStrings.SOURCE_LaunchGame, MetricStrings.METRIC_Availability, sampleIndividual: true);
                    _metrics.AddAvailabilityValue(MetricStrings.SOURCE_LaunchGame, MetricStrings.METRIC_AvailabilityIncludingExpectedFailures, sampleIndividual: true);
                    SendFuelLauncherActionEvent(
                        productId,
                        gameTitle,
                        sdsVersionId,
                        AGSLauncherEventType.LaunchGameLauncherSuccess,
                        sessionId
                        );
                    break;
                case ELaunchProductResult.NotUpToDate:
                    _metrics.AddCounter(MetricStrings.SOURCE_LaunchGameExpectedFailure, result.ToString());
                    _metrics.AddCounter(MetricStrings.SOURCE_LaunchGameQos, MetricStrings.METRIC_ExpectedFailure);
                    break;
                case ELaunchProductResult.Cancel:
                    // A cancel counts against the including-expected-failures metric but leaves
                    // plain availability untouched.
                    _metrics.AddAvailabilityValue(MetricStrings.SOURCE_LaunchGame, MetricStrings.METRIC_AvailabilityIncludingExpectedFailures, false, sampleIndividual: true);
                    _metrics.AddCounter(MetricStrings.SOURCE_LaunchGame, MetricStrings.METRIC_Cancel);
                    SendFuelLauncherActionEvent(
                        productId,
                        gameTitle,
                        sdsVersionId,
                        AGSLauncherEventType.LaunchGameLauncherCanceled,
                        sessionId
                        );
                    break;
                default:
                    // Only unexpected failures count as unavailable on the plain availability
                    // metric. They also add a discrete failure value and the unexpected-failure
                    // counters.
                    if (result.IsUnexpectedFailure())
                    {
                        _metrics.AddAvailabilityValue(MetricStrings.SOURCE_LaunchGame, MetricStrings.METRIC_Availability, false);
                        _metrics.AddDiscreteValue(MetricStrings.SOURCE_LaunchGame, MetricStrings.METRIC_Failure, 1);
                        _metrics.AddCounter(MetricStrings.SOURCE_LaunchGameQos, MetricStrings.METRIC_UnexpectedFailure);
                        _metrics.AddCounter(MetricStrings.SOURCE_LaunchGameUnexpectedFailure, result.ToString());
                    }
                    else
                    {
                        // Expected failures still count as available on the plain availability
                        // metric.
                        _metrics.AddAvailabilityValue(MetricStrings.SOURCE_LaunchGame, MetricStrings.METRIC_Availability, true, sampleIndividual: true);
                        _metrics.AddCounter(MetricStrings.SOURCE_LaunchGameQos, MetricStrings.METRIC_ExpectedFailure);
                        _metrics.AddCounter(MetricStrings.SOURCE_LaunchGameExpectedFailure, result.ToString());
                    }

                    // Both kinds of failure count against the including-expected-failures metric.
                    _metrics.AddAvailabilityValue(MetricStrings.SOURCE_LaunchGame, MetricStrings.METRIC_AvailabilityIncludingExpectedFailures, false, sampleIndividual: true);

                    Log.Error($"[LCH] LaunchProduct failed for {productId}: {result}");

                    // The result name is sent as the event detail so the specific failure can be
                    // told apart.
                    SendFuelLauncherActionEvent(
                        productId,
                        gameTitle,
                        sdsVersionId,
                        AGSLauncherEventType.LaunchGameLaunchError,
                        sessionId,
                        result.ToString()
                        );
                    break;
            }

            var logMsg = $"Launch for {productId} result '{result}'";
            // Log level follows the outcome. NotUpToDate is neither Success nor Cancel, so it goes
            // to the error branch and also publishes MessageLaunchProductFailed.
            if (result == ELaunchProductResult.Success)
            {
                Log.Information(logMsg);
            }
            else if (result == ELaunchProductResult.Cancel)
            {
                Log.Warning(logMsg);
            }
            else
            {
                Log.Error(logMsg);
                // Subscribers get the result and the shortcut name along with the product.
                _msg.Publish(new MessageLaunchProductFailed(this, result, productId, _shortcutManager.ShortcutName()));
            }
            return result;
        }

        /// <summary>
        /// Attempts to launch the passed in game from its main executable as defined by launch configuration.
        /// </summary>
        /// <param name="productId">Product ID of the game to be launch</param>
        /// <param name="productArgs">array of arguments to pass to the game</param>
        /// <param name="productArgsIgnoreAppCfg">if true, only use provided productArgs to launch the game and ignore all other args in launch config</param>
        /// <param name="checkForUpdates">if true, the game will be checked if it is up to date before launch</param>
        /// <param name="developerDir">if present, game is assumed to be a developer installed game, no check for updates will be performed</param>
        // Start child process and do not wait for it to exit
        public async Task<ELaunchProductResult> LaunchProduct(ProductId productId, string[] productArgs, bool productArgsIgnoreAppCfg,
            bool checkForUpdates, string developerDir = null)
        {
            // Correlation id for this launch's analytics events only, linking the start event to
            // the completion event. The game session id is created separately in
            // CreateGameSession.
            var sessionId = Guid.NewGuid().ToString();

            _metrics.AddCounter(MetricStrings.SOURCE_LaunchGame, MetricStrings.METRIC_Start);

            // May be null for a game that is not installed. The start event then carries null
            // title and version.
            var launchInstallInfo = _library?.GetGameInstallInfo(productId);
            string sdsVersionId = launchInstallInfo?.InstallVersion;
            string gameTitle = launchInstallInfo?.ProductTitle;

            SendFuelLauncherActionEvent(
                productId,
                gameTitle,
                sdsVersionId,
                AGSLauncherEventType.LaunchGameLauncherStart,
                sessionId
                );

            // Arguments are joined for the log line only; null becomes an empty string.
            var procArgsStr = productArgs != null ? string.Join(",", productArgs) : "";
            Log.Information($"[LCH] LaunchProduct({productId}, {procArgsStr}, {productArgsIgnoreAppCfg}, {checkForUpdates}, {developerDir})");

            // Both scopes are disposed on every return below. Sleep stays blocked through the
            // update check, the process start and the wait for the main window.
            using (new PreventSleepScope(_osServicesDriver))
            using (var cancelHandler = new CancelTaskHandler(_msg, productId))
            {
                // A miss triggers one entitlement sync and a second lookup. If it is still
                // missing, the launch ends as NotEntitled.
                var entitlement = _library.GetGame(productId);

                if (entitlement == null)
                {
                    Log.Warning("Entitlement not found, attempting to retrieve from server");
                    await _entitlementDb.SyncGoods();
                    entitlement = _library.GetGame(productId);

                    if (entitlement == null)
                    {
                        return completeLaunchProduct(productId, ELaunchProductResult.NotEntitled, sessionId);
                    }
                }

                // A developer directory is honoured only for developer entitlements. For others it
                // is cleared so the normal install path and checks apply.
                if (!entitlement.IsDeveloper)
                {
                    developerDir = null;
                }

                // Cancellation is polled at two points: after the entitlement lookup, and again
                // after the install and update checks.
                if (cancelHandler.IsCanceled)
                {
                    return completeLaunchProduct(productId, ELaunchProductResult.Cancel, sessionId);
                }

                // In developer mode this may be null. Later steps then use developerDir and
                // dev_mode values instead of install fields.
                var installInfo = _library.GetGameInstallInfo(productId);

                var isDevMode = developerDir != null;
                if (isDevMode)
                {
                    FuelLog.Info("Running in developer mode", new { developerDir });
                }
                else
                {
                    // Outside developer mode, a launch needs install info that reports Installed.
                    if (installInfo == null || !installInfo.Installed)
                    {
                        return completeLaunchProduct(productId, ELaunchProductResult.NotInstalled, sessionId);
                    }

                    if (checkForUpdates)
                    {
                        // IfMissing is passed as the version retrieval condition for the
                        // up-to-date check.
                        var result = await _install.CheckUpToDateByInstallInfo(installInfo, ERetrieveVersionCondition.IfMissing);
                        // Only UpdateAvailable stops the launch, with NotUpToDate. UpToDate,
                        // Cancelled and Failed continue silently. NetworkFailure, NetworkDisabled
                        // and any unlisted value log and count, then also continue. A Cancelled
                        // check result does not stop the launch by itself; only the cancel handler
                        // check below does.
                        switch (result)
                        {
                            case ECheckUpToDateResult.UpToDate:
                            case ECheckUpToDateResult.Cancelled:
                            case ECheckUpToDateResult.Failed:
                                break;
                            default:
                                Log.Error($"Unexpected up to date result '{result}'");
                                // Routes any unlisted result into the NetworkFailure handling, so
                                // it is logged and counted as CheckForUpdatesUnexpectedFailure.
                                goto case ECheckUpToDateResult.NetworkFailure;
                            case ECheckUpToDateResult.NetworkFailure:
                                Log.Error("Ran into unexpected issue when trying to check for update", new { result });
                                _metrics.AddCounter(MetricStrings.SOURCE_LaunchCheckForUpdates, ELaunchProductResult.CheckForUpdatesUnexpectedFailure.ToString());
                                break;
                            case ECheckUpToDateResult.UpdateAvailable:
                                return completeLaunchProduct(productId, ELaunchProductResult.NotUpToDate, sessionId);
                            case ECheckUpToDateResult.NetworkDisabled:
                                Log.Error("Ran into unexpected network failure when trying to check for update", new { result });
                                _metrics.AddCounter(MetricStrings.SOURCE_LaunchCheckForUpdates, ELaunchProductResult.NetworkFailure.ToString());
                                break;
                        }
                    }
                }

                // Second cancellation poll, since the update check can take a while.
                if (cancelHandler.IsCanceled)
                {
                    return completeLaunchProduct(productId, ELaunchProductResult.Cancel, sessionId);
                }

                // In developer mode the game runs from developerDir. Otherwise installInfo is
                // non-null here because the installed check above passed.
                var installDir = developerDir ?? installInfo.InstallDirectory;
                var config = _launchConfig.GetLaunchConfig(installDir, "fuel.json");
                if (config == null)
                {
                    // A missing or unreadable fuel.json ends the launch as InvalidLaunchConfig.
                    return completeLaunchProduct(productId, ELaunchProductResult.InvalidLaunchConfig, sessionId);
                }

                if (config.Main == null)
                {
                    // A config with no Main entry gives no executable to start.
                    return completeLaunchProduct(productId, ELaunchProductResult.MissingMainExecutable, sessionId);
                }

                // The game session is created and stored before the process starts, and its id is
                // handed to the launcher.
                var gameSession = CreateGameSession(entitlement, installInfo, isDevMode);

                // The launch result is disposable and stays alive until the window focus wait and
                // the SDK notification finish.
                using (var launchResult = _processLauncher.LaunchGame(_pathResolver.SdkLocation, installDir, config, gameSession, productArgs, productArgsIgnoreAppCfg))
                {
                    // A null result has no status, so it falls through every branch to the final
                    // LaunchFailed.
                    if (launchResult == null || launchResult.Status != LaunchResult.EStatus.Success)
                    {
                        if (launchResult?.Status == LaunchResult.EStatus.PossiblyBlocked)
                        {
                            return completeLaunchProduct(productId, ELaunchProductResult.Blocked, sessionId);
                        }
                        else if (launchResult?.Status == LaunchResult.EStatus.UnexpectedException)
                        {
                            return completeLaunchProduct(productId, ELaunchProductResult.LaunchException, sessionId);
                        }
                        else if (launchResult?.Status == LaunchResult.EStatus.UserCanceledUac)
                        {
                            return completeLaunchProduct(productId, ELaunchProductResult.Elevation_UserCanceled, sessionId);
                        }
                        else if (launchResult?.Status == LaunchResult.EStatus.ExecutableNotFound)
                        {
                            // This exception is built only to describe the missing file in the
                            // crash report event; it is never thrown.
                            var main = Path.Combine(installDir, config.Main.Command);
                            var fnf = new FileNotFoundException(main);
                            Log.Write(ProcessLaunchFailedReportEvent.Create(CrashScope.Game, CrashType.NotFoundException, fnf, installDir, main, _osDriver,
                                gameProductId:productId.Id, gameSdsVersionId:sdsVersionId));
                            return completeLaunchProduct(productId, ELaunchProductResult.ExecutableNotFound, sessionId);
                        }
                        else if (launchResult?.Status == LaunchResult.EStatus.NonZeroExitCode)
                        {
                            // Non-zero exit codes get an extra metric pivoted by product id, then
                            // end as LaunchFailed like other failures.
                            _metrics.AddDiscreteValue(MetricStrings.SOURCE_LaunchGame, MetricStrings.METRIC_LaunchExitCodeNonZero, 1, MetricStrings.PIVOT_ProductId, productId.Id);
                            return completeLaunchProduct(productId, ELaunchProductResult.LaunchFailed, sessionId);
                        }
                        else
                        {
                            return completeLaunchProduct(productId, ELaunchProductResult.LaunchFailed, sessionId);
                        }
                    }

                    // A successful launch may carry no process handle. The wait for the main
                    // window and the focus step run only when one exists.
                    if (launchResult.Process != null)
                    {
                        await _processLauncher.TryWaitOnProcessMainWndAndFocusAsync(launchResult.Process);
                    }

                    // The SDK interactions receive the game session id, not the analytics
                    // sessionId.
                    _amazonGamesSDKInteractions.OnGameLaunched(gameSession, entitlement.ProductId.Id, entitlement.Title, entitlement.IsDeveloper);

                    return completeLaunchProduct(productId, ELaunchProductResult.Success, sessionId);
                }
            }
        }

        /// <summary>
        /// Fetches game metadata for the session with a five-second bound. On timeout or any
        /// exception, it logs and returns an empty dictionary.
        /// </summary>
        private Dictionary<string, string> GetGameMetadata(Game entitlement, GameInstallInfo installInfo)
        {
            string entitlementId = entitlement.EntitlementId;
            string version = installInfo?.InstallVersion;

            // The request uses the entitlement id and the installed version, which is null when no
            // install info exists.
            GetGameMetadataRequest request = new GetGameMetadataRequest(entitlementId, version, null);
            try {
                Task<GetGameMetadataResponse> task = _softwareDistributionServiceClient.GetGameMetadata(request);
                // Wait(5000) returns false on timeout instead of throwing, and the request keeps
                // running unobserved. A faulted or cancelled task makes Wait throw, which the
                // catch absorbs.
                task.Wait(5000); // 5 second timeout
                if (task.IsCompleted)
                {
                    // The values are copied into a new dictionary. A null values map makes the
                    // constructor throw, which is caught, so the empty dictionary is returned.
                    return new Dictionary<string, string>(task.Result.values);
                }
            }
            catch (Exception)
            {
                // no handling, will log error below
            }
            FuelLog.Error("Cannot get game metadata! ", new { entitlementId });
            return new Dictionary<string, string>();
        }

        /// <summary>
        /// Builds the session record, stores it, and remembers it for the product so
        /// OnProductProcessFinished can end it. Returns the session id passed to the launched game.
        /// </summary>
        private string CreateGameSession(Game entitlement, GameInstallInfo installInfo, bool isDevMode)
        {
            var sessionId = Guid.NewGuid().ToString();
            var frozenSession = true;

            // Because frozenSession is true, the random id is replaced with one derived from the
            // product id. The MD5 hash is 16 bytes, exactly what Guid(byte[]) needs, so every
            // launch of the same product yields the same session id.
            if (frozenSession)
            {
                using (MD5 md5 = MD5.Create())
                {
                    sessionId = new Guid(md5.ComputeHash(Encoding.Default.GetBytes(entitlement.ProductId.ToString()))).ToString();
                }
            }

            // The display name is the first space-separated token of the profile name. For
            // example, "Ana Lopez" gives "Ana". Split never returns an empty array, so an empty
            // name gives "", and a name with a leading space gives "" as well.
            string displayName = "";
            string fullName = _amazonUserProfileStorage.GetUserProfile().Name;
            if (fullName != null)
            {
                var names = fullName.Split(' ');
                if (names != null && names.Length > 0)
                {
                    displayName = names[0];
                }
            }
            var id = _amazonUserProfileStorage.GetUserProfile().UserId;

            // In developer mode both version fields are the literal "dev_mode", since installInfo
            // may be null there.
            var session = new GameSession()
            {
                Created = DateTime.Now,
                Frozen = frozenSession,
                ProductId = entitlement.ProductId.Id,
                ProductTitle = entitlement.Title,
                ProductVersionId = isDevMode ? "dev_mode" : installInfo.InstallVersion,
                ProductVersionName = isDevMode ? "dev_mode" : installInfo.InstallVersionName,
                EntitlementId = entitlement.EntitlementId,
                GameMetadata = GetGameMetadata(entitlement, installInfo),

                UserDisplayName = displayName
            };
            // With a frozen id, relaunching a product stores under the same key as its earlier
            // session.
            _gameSessionStorage.SetGameSession(sessionId, session);

            // A relaunch of the same product overwrites the earlier mapping entry.
            _pidToGameSession[entitlement.ProductId.Id] = sessionId;
            return sessionId;
        }

        /// <summary>
        /// Called once a product is seen as no longer running. If no session was recorded for it,
        /// nothing happens.
        /// </summary>
        public void OnProductProcessFinished(ProductId pid)
        {
            Log.Information($"Game exited (detected as no longer running): {pid}");
            if (_pidToGameSession.TryGetValue(pid.Id, out var session))
            {
                // The session is ended and the mapping removed before the SDK is told the game
                // closed. A second call for the same product therefore does nothing.
                _gameSessionStorage.EndSession(session);
                _pidToGameSession.Remove(pid.Id);

                _amazonGamesSDKInteractions.OnGameClosed(session);
            }
        }

        /// <summary>
        /// Sends one launcher analytics event, tagged with the device's DSN, the user id, a UTC
        /// timestamp and the app version. The optional detail and value default to null and 0.
        /// </summary>
        public void SendFuelLauncherActionEvent(
                                        ProductId adgProductId, 
                                        string productTitle, 
                                        string sdsVersionId,
                                        AGSLauncherEventType actionType, 
                                        string sessionId, 
                                        string detail=null,
                                        float value=0)
        {
            // Any exception while building or sending the event is logged and swallowed, so
            // analytics problems never change a launch result.
            try
            {
                var dsn = DeviceInfo.DSN;
                // A missing profile leaves the customer id null rather than throwing.
                var customerId = _amazonUserProfileStorage.GetUserProfile()?.UserId;

                _metrics.SendSushiEelEvent(new AGSLauncherEventData(
                        dsn,
                        customerId,
                        DateTime.UtcNow,
                        adgProductId?.Id,
                        productTitle,
                        sdsVersionId,
                        actionType,
                        sessionId,
                        _appInfo.Version,
                        detail,
                        value));
            }

            catch (Exception ex)
            {
                FuelLog.Error(ex, "Unable to submit user analytics data from LauncherServices", 
                    new { adgProductId, productTitle, sdsVersionId, actionType, sessionId, detail });
            }
        }
    }
}
