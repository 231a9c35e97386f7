/*
 * Tests drive the launcher services through a Host built over a temporary library.json and a game
 * folder whose "game" executable is a copy of /bin/sleep, so a launch starts a real process that
 * sleeps for the seconds in its arguments. The constructor writes a library holding one installed,
 * up-to-date entry p1 that points at that folder. Tests find launched games by scanning running
 * processes for executables under the temp folder and read their command lines from /proc, so they
 * need Linux. After each call they check the Told lists and stored sessions on the Host, and two
 * nested fakes stand in for the process launcher and the up-to-date check.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Amazon.Fuel.Common;
using Amazon.Fuel.Common.Configuration;
using Amazon.Fuel.Common.Contracts;
using Amazon.Fuel.Common.Data;
using Amazon.Fuel.Common.Implementations;
using Amazon.Fuel.Plugin.Launcher.Messages;
using Clients.Amazon.SushiEel.Model.Event;
using FuelHost;
using Xunit;

namespace Launcher.Tests
{
    public class LauncherServicesTests : IDisposable
    {
        /// <summary>
        /// Runs "game" with argument "30", so the sleep copy stays alive for 30 seconds, long
        /// enough to outlast a test's checks.
        /// </summary>
        private const string GameConfig = "{\"Main\":{\"Command\":\"game\",\"Args\":[\"30\"]}}";
        /// <summary>
        /// Matches the id of the entry the constructor writes, so launching it succeeds by default.
        /// </summary>
        private static readonly ProductId Puzzle = new ProductId("p1");
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own folder, library
        /// file and game copy.
        /// </summary>
        private readonly string _dir = Directory.CreateTempSubdirectory("launcher").FullName;
        private readonly string _library;
        private readonly string _gameDir;

        public LauncherServicesTests()
        {
            _library = Path.Combine(_dir, "library.json");
            _gameDir = MakeGame("install", GameConfig);
            WriteLibrary(Entry("p1"));
        }

        public void Dispose()
        {
            // Kills leftover sleep copies so that 30-second games do not outlive the test whose
            // folder is being removed.
            foreach (var game in Games())
            {
                game.Kill();
            }
            Directory.Delete(_dir, true);
        }

        private string MakeGame(string folder, string fuelJson)
        {
            var dir = Directory.CreateDirectory(Path.Combine(_dir, folder)).FullName;
            // Copying /bin/sleep makes the launched game a real process whose lifetime is set by
            // its first argument.
            File.Copy("/bin/sleep", Path.Combine(dir, "game"));
            File.WriteAllText(Path.Combine(dir, "fuel.json"), fuelJson);
            return dir;
        }

        /// <summary>
        /// Rewrites the game's fuel.json; passing null leaves the folder with no config file at
        /// all, which the refusal test uses for InvalidLaunchConfig.
        /// </summary>
        private void Config(string fuelJson)
        {
            var file = Path.Combine(_gameDir, "fuel.json");
            // File.Delete does not throw on a missing file, so Config may follow another
            // Config(null).
            File.Delete(file);
            if (fuelJson != null)
            {
                File.WriteAllText(file, fuelJson);
            }
        }

        /// <summary>
        /// Subscribe before launching so that failure messages published during LaunchProduct are
        /// collected in the returned list.
        /// </summary>
        private static List<MessageLaunchProductFailed> Failures(Host host)
        {
            var failures = new List<MessageLaunchProductFailed>();
            host.Hub.Subscribe<MessageLaunchProductFailed>(failures.Add);
            return failures;
        }

        /// <summary>
        /// InstallVersion and LatestVersion are both v2, so the entry counts as up to date unless a
        /// test changes LatestVersion; every entry shares _gameDir.
        /// </summary>
        private LibraryEntry Entry(string id, string title = "Puzzle")
        {
            return new LibraryEntry
            {
                ProductId = id, Title = title, EntitlementId = "ent-" + id, InstallDirectory = _gameDir, Installed = true,
                InstallVersion = "v2", InstallVersionName = "1.2", LatestVersion = "v2", Metadata = { ["genre"] = "puzzle" }
            };
        }

        private void WriteLibrary(params LibraryEntry[] games)
        {
            // The session test expects UserDisplayName to be the first word of this Name, and the
            // metrics test expects CustomerId to equal this UserId.
            var user = new AmazonUserProfile { Name = "Ada Lovelace", UserId = "amzn1.account.A1" };
            File.WriteAllText(_library, JsonSerializer.Serialize(new LibraryFile { User = user, Games = games.ToList() }));
        }

        /// <summary>
        /// The processes running a game file under this test's folder.
        /// </summary>
        private List<Process> Games()
        {
            // Reading MainModule can throw for processes the test cannot inspect or that have just
            // exited; those count as non-matches.
            return Process.GetProcesses().Where(p =>
            {
                try
                {
                    // The "== true" comparison turns a null MainModule into false.
                    return p.MainModule?.FileName.StartsWith(_dir) == true;
                }
                catch (Exception)
                {
                    return false;
                }
            }).ToList();
        }

        private static string CommandLine(Process game)
        {
            // /proc cmdline separates arguments with NUL bytes and ends with one; for example
            // "…/game\01\00.5\0" becomes "…/game 1 0.5".
            return File.ReadAllText($"/proc/{game.Id}/cmdline").Replace('\0', ' ').Trim();
        }

        /// <summary>
        /// Without productArgsOnly, the config's "1" comes before the passed "0.5"; with it, only
        /// "0.5" remains, so the game exits within a second either way.
        /// </summary>
        [Theory]
        [InlineData(false, " 1 0.5")]
        [InlineData(true, " 0.5")]
        public async Task LaunchProduct_StartsGameWithArgs_AndSessionEndsAfterExit(bool productArgsOnly, string args)
        {
            Config("{\"Main\":{\"Command\":\"game\",\"Args\":[\"1\"]}}");
            var host = new Host(_library);

            Assert.Equal(ELaunchProductResult.Success, await host.Launcher.LaunchProduct(Puzzle, new[] { "0.5" }, productArgsOnly, false));

            Assert.True(host.Launcher.IsRunning(Puzzle));
            Assert.Equal(Path.Combine(_gameDir, "game") + args, CommandLine(Games().Single()));
            Assert.Single(host.Sessions.Stored);
            // Polls at most 100 times at 100 ms, so it waits up to 10 seconds for the sleep copy
            // to exit.
            for (var i = 0; i < 100 && host.Launcher.IsRunning(Puzzle); i++)
            {
                Thread.Sleep(100);
            }
            // The session is ended by this explicit call; the test asserts that it is still stored
            // right after the launch.
            host.Launcher.OnProductProcessFinished(Puzzle);
            Assert.Empty(host.Sessions.Stored);
        }

        [Fact]
        public async Task IsRunning_WhileGameRuns_AndStoppedCopyKilledWhenFlagged()
        {
            var host = new Host(_library);
            await host.Launcher.LaunchProduct(Puzzle, null, false, false);
            Assert.True(host.Launcher.IsRunning(Puzzle));
            Assert.False(host.Launcher.IsRunning(new ProductId("p9")));

            // SIGSTOP suspends the game; without the flag a stopped process still counts as
            // running.
            Process.Start("kill", $"-STOP {Games().Single().Id}").WaitForExit();
            Assert.True(host.Launcher.IsRunning(Puzzle));
            // The flag is added after launch, yet the next IsRunning honors it: it kills the
            // stopped copy and reports false, and later calls still report false.
            Config("{\"Main\":{\"Command\":\"game\"},\"Flags\":[\"kill_if_suspended\"]}");
            Assert.False(host.Launcher.IsRunning(Puzzle));
            Assert.Empty(Games());
            Assert.False(host.Launcher.IsRunning(Puzzle));
        }

        [Fact]
        public void ValidateEntitlement_FindsEntryAddedSinceStart()
        {
            var host = new Host(_library);
            // The library is rewritten after the Host was built; finding p2 shows that
            // ValidateEntitlement reads the current file.
            WriteLibrary(Entry("p1"), Entry("p2", "Racer"));
            Assert.Equal("Racer", host.Launcher.ValidateEntitlement(new ProductId("p2")).Title);
        }

        /// <summary>
        /// Rows: a miss with sync finds Racer; a miss without sync gives null; a hit without
        /// refresh keeps the cached "Puzzle"; a hit with refresh picks up the rewritten "Puzzle 2".
        /// </summary>
        [Theory]
        [InlineData("p2", true, false, "Racer")]
        [InlineData("p2", false, false, null)]
        [InlineData("p1", true, false, "Puzzle")]
        [InlineData("p1", true, true, "Puzzle 2")]
        public async Task TryGetCachedEntitlementAsync_SyncsOnMissOrWhenAskedOnHit(string id, bool onMiss, bool onHit, string title)
        {
            var host = new Host(_library);
            WriteLibrary(Entry("p1", "Puzzle 2"), Entry("p2", "Racer"));
            var found = await host.Launcher.TryGetCachedEntitlementAsync(new ProductId(id), onMiss, onHit);
            Assert.Equal(title, found?.Title);
        }

        [Fact]
        public async Task OnProductProcessFinished_EndsSessionOfLaunchedProductOnly()
        {
            var host = new Host(_library);
            await host.Launcher.LaunchProduct(Puzzle, null, false, false);
            var session = host.Sessions.Stored.Keys.Single();

            // Finishing a product that was never launched leaves p1's session in place.
            host.Launcher.OnProductProcessFinished(new ProductId("p2"));
            Assert.Single(host.Sessions.Stored);
            host.Launcher.OnProductProcessFinished(Puzzle);
            Assert.Empty(host.Sessions.Stored);
            // The SDK hears a launch and a close carrying the same session id.
            Assert.Equal(new object[] { $"OnGameLaunched {session} p1 Puzzle False", "OnGameClosed " + session }, host.Sdk.Told);
        }

        [Fact]
        public void SendFuelLauncherActionEvent_ReachesMetricsWithDeviceUserAndVersion()
        {
            var host = new Host(_library);
            host.Launcher.SendFuelLauncherActionEvent(Puzzle, "Puzzle", "v2", AGSLauncherEventType.LaunchGameLaunchError, "s1", "why", 2);
            var sent = host.Metrics.Told.OfType<AGSLauncherEventData>().Single();
            // Dsn comes from DeviceInfo, CustomerId from the library user and AppVersion from
            // AppInfo; the int 2 arrives as the float 2f.
            Assert.Equal((DeviceInfo.DSN, "amzn1.account.A1", new AppInfo().Version, "p1", "Puzzle", "v2", "s1", "why", 2f),
                (sent.Dsn, sent.CustomerId, sent.AppVersion, sent.ProductId, sent.ProductTitle, sent.SdsVersionId, sent.SessionId, sent.Detail, sent.Value));
            Assert.Equal(AGSLauncherEventType.LaunchGameLaunchError, sent.ActionType);
        }

        /// <summary>
        /// Rows: unknown p9 gives NotEntitled; uninstalled gives NotInstalled; latest v3 against
        /// installed v2 gives NotUpToDate. These count as ExpectedFailure, while the three config
        /// faults (no file, no Main, a missing command) count as UnexpectedFailure.
        /// </summary>
        [Theory]
        [InlineData("p9", true, "v2", GameConfig, ELaunchProductResult.NotEntitled, "ExpectedFailure")]
        [InlineData("p1", false, "v2", GameConfig, ELaunchProductResult.NotInstalled, "ExpectedFailure")]
        [InlineData("p1", true, "v3", GameConfig, ELaunchProductResult.NotUpToDate, "ExpectedFailure")]
        [InlineData("p1", true, "v2", null, ELaunchProductResult.InvalidLaunchConfig, "UnexpectedFailure")]
        [InlineData("p1", true, "v2", "{}", ELaunchProductResult.MissingMainExecutable, "UnexpectedFailure")]
        [InlineData("p1", true, "v2", "{\"Main\":{\"Command\":\"none\"}}", ELaunchProductResult.ExecutableNotFound, "UnexpectedFailure")]
        public async Task LaunchProduct_RefusesWithResultAndFailureMessage(string id, bool installed, string latestVersion, string fuelJson,
            ELaunchProductResult expected, string qos)
        {
            var entry = Entry("p1");
            entry.Installed = installed;
            entry.LatestVersion = latestVersion;
            WriteLibrary(entry);
            Config(fuelJson);
            var host = new Host(_library);
            var failures = Failures(host);

            Assert.Equal(expected, await host.Launcher.LaunchProduct(new ProductId(id), null, false, true));

            // Even for an unknown product, the failure message carries the requested id and the
            // shortcut name "Amazon Games".
            Assert.Equal((expected, id, "Amazon Games"), (failures.Single().Result, failures.Single().ProductId.Id, failures.Single().ShortcutName));
            Assert.Contains("Counter LaunchGameQos " + qos, host.Metrics.Told);
            // Sleep is prevented and then allowed again even when the launch is refused.
            Assert.Equal(new object[] { "PreventSleep", "AllowSleep" }, host.Power.Told);
        }

        [Theory]
        [InlineData(LaunchResult.EStatus.PossiblyBlocked, ELaunchProductResult.Blocked, "ExpectedFailure")]
        [InlineData(LaunchResult.EStatus.UnexpectedException, ELaunchProductResult.LaunchException, "UnexpectedFailure")]
        [InlineData(LaunchResult.EStatus.UserCanceledUac, ELaunchProductResult.Elevation_UserCanceled, "ExpectedFailure")]
        [InlineData(LaunchResult.EStatus.NonZeroExitCode, ELaunchProductResult.LaunchFailed, "UnexpectedFailure")]
        public async Task LaunchProduct_MapsProcessLauncherStatus(LaunchResult.EStatus status, ELaunchProductResult expected, string qos)
        {
            // No process starts here; the result comes only from mapping the fake's status.
            var host = new Host(_library, new StatusLauncher(status));
            var failures = Failures(host);

            Assert.Equal(expected, await host.Launcher.LaunchProduct(Puzzle, null, false, false));

            Assert.Equal(expected, failures.Single().Result);
            Assert.Contains("Counter LaunchGameQos " + qos, host.Metrics.Told);
        }

        [Theory]
        [InlineData("p1", ELaunchProductResult.Cancel)]
        [InlineData("p2", ELaunchProductResult.Success)]
        public async Task LaunchProduct_CanceledOnlyByCancelForItsProduct(string canceled, ELaunchProductResult expected)
        {
            // Only a cancel that names p1 stops the launch; a cancel for p2 is ignored and the
            // game starts.
            var canceler = new Canceler { Product = new ProductId(canceled) };
            // The Canceler needs the Host's Hub, and the Host needs the Canceler when it is built,
            // so the reference is set after construction.
            var host = canceler.Host = new Host(_library, canceler);
            var failures = Failures(host);

            Assert.Equal(expected, await host.Launcher.LaunchProduct(Puzzle, null, false, true));

            // A canceled launch publishes no failure message.
            Assert.Empty(failures);
            Assert.Equal(expected == ELaunchProductResult.Success, Games().Count == 1);
        }

        [Theory]
        [InlineData(true, "dev", "dev_mode")]
        [InlineData(false, "install", "v2")]
        public async Task LaunchProduct_UsesDeveloperDirForDeveloperEntitlementOnly(bool isDeveloper, string folder, string version)
        {
            var entry = Entry("p1");
            entry.IsDeveloper = isDeveloper;
            WriteLibrary(entry);
            var host = new Host(_library);

            // Creates a second game folder and passes it as the developer directory; only a
            // developer entry runs from it, with version id "dev_mode".
            await host.Launcher.LaunchProduct(Puzzle, null, false, false, MakeGame("dev", GameConfig));

            Assert.Equal(Path.Combine(_dir, folder, "game"), Games().Single().MainModule.FileName);
            Assert.Equal(version, host.Sessions.Stored.Values.Single().ProductVersionId);
        }

        [Fact]
        public async Task LaunchProduct_SessionIsStableAndCarriesUserInstallAndMetadata()
        {
            var host = new Host(_library);
            await host.Launcher.LaunchProduct(Puzzle, null, false, false);
            // A second launch of the same product keeps the single stored session and reuses its
            // id.
            await host.Launcher.LaunchProduct(Puzzle, null, false, false);

            var (id, session) = host.Sessions.Stored.Single();
            Assert.Equal(new object[] { $"OnGameLaunched {id} p1 Puzzle False", $"OnGameLaunched {id} p1 Puzzle False" }, host.Sdk.Told);
            Assert.Equal(("Ada", "v2", "1.2", "puzzle"),
                (session.UserDisplayName, session.ProductVersionId, session.ProductVersionName, session.GameMetadata["genre"]));
            var events = host.Metrics.Told.OfType<AGSLauncherEventData>().ToList();
            // The first two metric events share a session id, and the second one is
            // LaunchGameLauncherSuccess; the third, from the second launch, has a different id
            // even though the stored game session stays the same.
            Assert.Equal((AGSLauncherEventType.LaunchGameLauncherSuccess, events[0].SessionId), (events[1].ActionType, events[1].SessionId));
            Assert.NotEqual(events[0].SessionId, events[2].SessionId);
            Assert.Equal(new object[] { "PreventSleep", "AllowSleep", "PreventSleep", "AllowSleep" }, host.Power.Told);
        }

        /// <summary>
        /// Returns a fixed launch status without starting anything, reports nothing running and
        /// kills nothing.
        /// </summary>
        private class StatusLauncher : IProcessLauncher
        {
            private readonly LaunchResult.EStatus _status;

            public StatusLauncher(LaunchResult.EStatus status)
            {
                _status = status;
            }

            public LaunchResult LaunchGame(string sdkLocation, string installDir, LaunchConfig config, string gameSession,
                string[] productArgs, bool productArgsIgnoreAppCfg)
            {
                return new LaunchResult { Status = _status };
            }

            public bool IsRunning(string path)
            {
                return false;
            }

            public bool TryKillSuspendedProcesses(string path)
            {
                return false;
            }

            public Task TryWaitOnProcessMainWndAndFocusAsync(Process process)
            {
                return Task.CompletedTask;
            }
        }

        /// <summary>
        /// Publishes a cancel for a product while the launch checks for updates.
        /// </summary>
        private class Canceler : IInstalledGamesNotElevated
        {
            public Host Host { get; set; }
            public ProductId Product { get; set; }

            /// <summary>
            /// The cancel is published synchronously before UpToDate is returned, so it is already
            /// on the hub when the launch resumes after the check.
            /// </summary>
            public Task<ECheckUpToDateResult> CheckUpToDateByInstallInfo(GameInstallInfo installInfo, ERetrieveVersionCondition condition)
            {
                Host.Hub.Publish(new MessageCancelTask(this, Product));
                return Task.FromResult(ECheckUpToDateResult.UpToDate);
            }
        }
    }
}
