// Stand-ins for the services that the Amazon Games app hands the Launcher plug-in: the library plug-in, the entitlements
// database and Amazon's servers behind them (answered from a library file), the process launcher and fuel.json reader (for real),
// and the app's own hub, session storage, games SDK, metrics, power service and plain values (in memory).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Amazon.Fuel.Common.Configuration;
using Amazon.Fuel.Common.Contracts;
using Amazon.Fuel.Common.Data;
using Amazon.Fuel.Plugin.AmazonGamesSDKInteractions;
using Amazon.Fuel.Plugin.GameSessionStorage;
using Amazon.Fuel.SoftwareDistributionService.Client;
using Amazon.Fuel.SoftwareDistributionService.Model;
using Clients.Amazon.SushiEel.Model.Event;
using Serilog;

namespace FuelHost
{
    public class LibraryFile
    {
        public AmazonUserProfile User { get; set; }
        public List<LibraryEntry> Games { get; set; } = new List<LibraryEntry>();
    }

    public class LibraryEntry
    {
        public string ProductId { get; set; }
        public string Title { get; set; }
        public string EntitlementId { get; set; }
        public bool IsDeveloper { get; set; }
        public string InstallDirectory { get; set; }
        public bool Installed { get; set; }
        public string InstallVersion { get; set; }
        public string InstallVersionName { get; set; }
        public string LatestVersion { get; set; }
        public Dictionary<string, string> Metadata { get; set; } = new Dictionary<string, string>();
    }

    /// <summary>
    /// Answers from the entries of the library file, read again on each refresh or sync.
    /// </summary>
    public class Library : ILibraryPlugin, IEntitlementsDatabase, IInstalledGamesNotElevated, ISoftwareDistributionServiceClient,
        IAmazonUserProfileStorage
    {
        private readonly string _path;
        private LibraryFile _file;

        public Library(string path)
        {
            _path = path;
            Read();
        }

        private void Read()
        {
            // A missing or malformed file throws from the constructor or a refresh; keys match
            // property names case-sensitively.
            _file = JsonSerializer.Deserialize<LibraryFile>(File.ReadAllText(_path));
        }

        private LibraryEntry Find(Func<LibraryEntry, bool> match)
        {
            return _file.Games.FirstOrDefault(match);
        }

        public Task UpdateEntitledGamesList()
        {
            Read();
            return Task.CompletedTask;
        }

        public Task SyncGoods()
        {
            return UpdateEntitledGamesList();
        }

        public Game GetGame(ProductId productId)
        {
            var entry = Find(e => e.ProductId == productId.Id);
            return entry == null ? null : new Game
            {
                ProductId = productId, Title = entry.Title, EntitlementId = entry.EntitlementId, IsDeveloper = entry.IsDeveloper
            };
        }

        public GameProductInfo Get(ProductId productId)
        {
            var entry = Find(e => e.ProductId == productId.Id);
            return entry == null ? null : new GameProductInfo { ProductId = productId, Title = entry.Title };
        }

        public GameInstallInfo GetGameInstallInfo(ProductId productId)
        {
            // An entry without InstallDirectory yields null, as if the product had no install
            // info.
            var entry = Find(e => e.ProductId == productId.Id && e.InstallDirectory != null);
            return entry == null ? null : new GameInstallInfo
            {
                InstallDirectory = entry.InstallDirectory, Installed = entry.Installed, InstallVersion = entry.InstallVersion,
                InstallVersionName = entry.InstallVersionName, ProductTitle = entry.Title
            };
        }

        /// <summary>
        /// Ignores condition and asks no server: InstallVersion equal to LatestVersion gives
        /// UpToDate, any other pair UpdateAvailable, an unknown directory Failed; the network and
        /// cancel results never come back.
        /// </summary>
        public Task<ECheckUpToDateResult> CheckUpToDateByInstallInfo(GameInstallInfo installInfo, ERetrieveVersionCondition condition)
        {
            var entry = Find(e => e.InstallDirectory == installInfo.InstallDirectory);
            return Task.FromResult(entry == null ? ECheckUpToDateResult.Failed
                : entry.InstallVersion == entry.LatestVersion ? ECheckUpToDateResult.UpToDate : ECheckUpToDateResult.UpdateAvailable);
        }

        public Task<GetGameMetadataResponse> GetGameMetadata(GetGameMetadataRequest request)
        {
            // Only EntitlementId is matched; the request's Version and Platform are ignored, and
            // an unknown entitlement gives an empty dictionary.
            var entry = Find(e => e.EntitlementId == request.EntitlementId);
            return Task.FromResult(new GetGameMetadataResponse { values = entry?.Metadata ?? new Dictionary<string, string>() });
        }

        public AmazonUserProfile GetUserProfile()
        {
            return _file.User;
        }
    }

    public class LaunchConfigProvider : ILaunchConfigProvider
    {
        /// <summary>
        /// Reads dir/fileName; null when it is missing or unreadable.
        /// </summary>
        public LaunchConfig GetLaunchConfig(string dir, string fileName)
        {
            try
            {
                return JsonSerializer.Deserialize<LaunchConfig>(File.ReadAllText(Path.Combine(dir, fileName)));
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is JsonException)
            {
                Log.Warning("Cannot read {FileName} in {Dir}: {Error}", fileName, dir, ex.Message);
                return null;
            }
        }
    }

    public class ProcessLauncher : IProcessLauncher
    {
        public LaunchResult LaunchGame(string sdkLocation, string installDir, LaunchConfig config, string gameSession,
            string[] productArgs, bool productArgsIgnoreAppCfg)
        {
            var main = Path.Combine(installDir, config.Main.Command);
            if (!File.Exists(main))
            {
                return new LaunchResult { Status = LaunchResult.EStatus.ExecutableNotFound };
            }

            var startInfo = new ProcessStartInfo(main) { WorkingDirectory = installDir, UseShellExecute = false };
            var args = productArgs ?? new string[0];
            // With productArgsIgnoreAppCfg only productArgs are passed; otherwise config Args come
            // first, so Args [-w] and productArgs [x] give -w x. Flags are not used.
            foreach (var arg in productArgsIgnoreAppCfg ? args : config.Main.Args.Concat(args))
            {
                startInfo.ArgumentList.Add(arg);
            }

            try
            {
                return new LaunchResult { Status = LaunchResult.EStatus.Success, Process = Process.Start(startInfo) };
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Cannot start {Main}", main);
                return new LaunchResult { Status = LaunchResult.EStatus.UnexpectedException };
            }
        }

        public bool IsRunning(string path)
        {
            var processes = Matching(path);
            processes.ForEach(p => p.Dispose());
            return processes.Count > 0;
        }

        /// <summary>
        /// Kills the processes of that file that are stopped (state T in /proc/PID/stat); true when it killed any.
        /// </summary>
        public bool TryKillSuspendedProcesses(string path)
        {
            var killed = false;
            foreach (var process in Matching(path))
            {
                using (process)
                {
                    try
                    {
                        var stat = File.ReadAllText($"/proc/{process.Id}/stat");
                        if (stat[stat.LastIndexOf(')') + 2] == 'T')
                        {
                            process.Kill();
                            process.WaitForExit(5000);
                            killed = true;
                        }
                    }
                    catch (Exception ex) when (ex is IOException || ex is InvalidOperationException)
                    {
                        Log.Warning(ex, "Process {Pid} is gone", process.Id);
                    }
                }
            }
            return killed;
        }

        public Task TryWaitOnProcessMainWndAndFocusAsync(Process process)
        {
            // Empty: the task is already complete and no window is waited on or focused.
            return Task.CompletedTask; // no windows here
        }

        private static List<Process> Matching(string path)
        {
            var file = Path.GetFullPath(path);
            var found = new List<Process>();
            foreach (var process in Process.GetProcesses())
            {
                try
                {
                    if (process.MainModule?.FileName == file)
                    {
                        found.Add(process);
                        continue;
                    }
                }
                catch (Exception)
                {
                    // exited, or no module to read
                }
                process.Dispose();
            }
            return found;
        }
    }

    public class MessengerHub : IMessengerHub
    {
        private readonly List<Delegate> _handlers = new List<Delegate>();

        public void Publish<T>(T message)
        {
            Delegate[] handlers;
            lock (_handlers)
            {
                // Handlers run on the publishing thread from a copy taken under the lock, so one
                // may subscribe or unsubscribe while running.
                handlers = _handlers.ToArray();
            }
            foreach (var handler in handlers.OfType<Action<T>>())
            {
                handler(message);
            }
        }

        public IDisposable Subscribe<T>(Action<T> handler)
        {
            lock (_handlers)
            {
                _handlers.Add(handler);
            }
            return new Subscription(() =>
            {
                lock (_handlers)
                {
                    _handlers.Remove(handler);
                }
            });
        }

        private class Subscription : IDisposable
        {
            private readonly Action _end;

            public Subscription(Action end)
            {
                _end = end;
            }

            public void Dispose()
            {
                _end();
            }
        }
    }

    /// <summary>
    /// Held in memory only: an existing id is replaced and ending an unknown id does nothing.
    /// </summary>
    public class GameSessionStore : IGameSessionStorage
    {
        public Dictionary<string, GameSession> Stored { get; } = new Dictionary<string, GameSession>();

        public void SetGameSession(string id, GameSession session)
        {
            Stored[id] = session;
        }

        public void EndSession(string id)
        {
            Stored.Remove(id);
        }
    }

    /// <summary>
    /// Logs what a service is told and keeps it in a list.
    /// </summary>
    public abstract class Recorder
    {
        public List<object> Told { get; } = new List<object>();

        protected void Tell(object what)
        {
            Log.Information("{Service}: {@What}", GetType().Name, what);
            Told.Add(what);
        }
    }

    /// <summary>
    /// Sends nothing: each call is logged and kept in Told; sampleIndividual is ignored.
    /// </summary>
    public class Metrics : Recorder, IMetricsPlugin
    {
        public void AddCounter(string source, string name)
        {
            Tell($"Counter {source} {name}");
        }

        public void AddAvailabilityValue(string source, string name, bool value = true, bool sampleIndividual = false)
        {
            Tell($"Availability {source} {name} {value}");
        }

        public void AddDiscreteValue(string source, string name, int value, string pivot = null, string pivotValue = null)
        {
            Tell($"Discrete {source} {name} {value} {pivot} {pivotValue}");
        }

        public void SendSushiEelEvent(AGSLauncherEventData eventData)
        {
            Tell(eventData);
        }
    }

    public class SdkInteractions : Recorder, IAmazonGamesSDKInteractions
    {
        public void OnGameLaunched(string gameSession, string productId, string title, bool isDeveloper)
        {
            Tell($"OnGameLaunched {gameSession} {productId} {title} {isDeveloper}");
        }

        public void OnGameClosed(string gameSession)
        {
            Tell($"OnGameClosed {gameSession}");
        }
    }

    public class OSServices : Recorder, IOSServicesDriver
    {
        public void PreventSleep()
        {
            Tell("PreventSleep");
        }

        public void AllowSleep()
        {
            Tell("AllowSleep");
        }
    }

    /// <summary>
    /// Fixed values: an sdk folder beside this program and a constant shortcut name.
    /// </summary>
    public class AppValues : IShortcutManager, IAppPathResolver
    {
        public string SdkLocation => Path.Combine(AppContext.BaseDirectory, "sdk");

        public string ShortcutName()
        {
            return "Amazon Games";
        }
    }
}
