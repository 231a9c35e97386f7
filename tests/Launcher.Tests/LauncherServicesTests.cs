using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Amazon.Fuel.Common.Data;
using Amazon.Fuel.Plugin.Launcher.Messages;
using FuelHost;
using Xunit;

namespace Launcher.Tests
{
    public class LauncherServicesTests : IDisposable
    {
        private static readonly ProductId Puzzle = new ProductId("p1");
        private readonly string _dir = Directory.CreateTempSubdirectory("launcher").FullName;
        private readonly string _library;
        private readonly string _gameDir;

        public LauncherServicesTests()
        {
            _library = Path.Combine(_dir, "library.json");
            _gameDir = MakeGame("install", "{\"Main\":{\"Command\":\"game\",\"Args\":[\"30\"]}}");
            WriteLibrary(Entry("p1"));
        }

        public void Dispose()
        {
            foreach (var game in Games(_dir))
            {
                game.Kill();
            }
            Directory.Delete(_dir, true);
        }

        private string MakeGame(string folder, string fuelJson)
        {
            var dir = Directory.CreateDirectory(Path.Combine(_dir, folder)).FullName;
            File.Copy("/bin/sleep", Path.Combine(dir, "game"));
            File.WriteAllText(Path.Combine(dir, "fuel.json"), fuelJson);
            return dir;
        }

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
            var user = new AmazonUserProfile { Name = "Ada Lovelace", UserId = "amzn1.account.A1" };
            File.WriteAllText(_library, JsonSerializer.Serialize(new LibraryFile { User = user, Games = games.ToList() }));
        }

        /// <summary>
        /// The running games under a folder, with their command lines.
        /// </summary>
        private static List<Process> Games(string under)
        {
            return Process.GetProcesses().Where(p =>
            {
                try
                {
                    return p.MainModule?.FileName.StartsWith(under) == true;
                }
                catch (Exception)
                {
                    return false;
                }
            }).ToList();
        }

        private static string CommandLine(Process game)
        {
            return File.ReadAllText($"/proc/{game.Id}/cmdline").Replace('\0', ' ').Trim();
        }

        [Fact]
        public async Task LaunchProduct_StartsGameWithConfigThenProductArgs_AndSessionEndsAfterExit()
        {
            File.WriteAllText(Path.Combine(_gameDir, "fuel.json"), "{\"Main\":{\"Command\":\"game\",\"Args\":[\"1\"]}}");
            var host = new Host(_library);

            Assert.Equal(ELaunchProductResult.Success, await host.Launcher.LaunchProduct(Puzzle, new[] { "0.5" }, false, false));

            Assert.True(host.Launcher.IsRunning(Puzzle));
            Assert.Equal(Path.Combine(_gameDir, "game") + " 1 0.5", CommandLine(Games(_dir).Single()));
            Assert.Single(host.Sessions.Stored);
            for (var i = 0; i < 100 && host.Launcher.IsRunning(Puzzle); i++)
            {
                Thread.Sleep(100);
            }
            host.Launcher.OnProductProcessFinished(Puzzle);
            Assert.Empty(host.Sessions.Stored);
        }
    }
}
