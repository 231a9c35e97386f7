// Stand-in for the Amazon Games app's part: loads the Launcher plug-in through Host and calls it as the app does.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Amazon.Fuel.Common.Data;
using Amazon.Fuel.Plugin.Launcher.Messages;
using Serilog;

namespace FuelHost
{
    public static class Program
    {
        private const string Usage = "usage: FuelHost LIBRARY.json launch PRODUCT_ID [--check-updates] [--only-args] [--dev DIR] [GAME ARGS...]\n"
            + "       FuelHost LIBRARY.json running|validate PRODUCT_ID\n"
            + "       FuelHost LIBRARY.json entitlement PRODUCT_ID [--sync-on-hit]";

        public static async Task<int> Main(string[] args)
        {
            Log.Logger = new LoggerConfiguration().WriteTo.Console().CreateLogger();
            try
            {
                if (args.Length < 3)
                {
                    Console.Error.WriteLine(Usage);
                    return 2;
                }

                var host = new Host(args[0]);
                var productId = new ProductId(args[2]);
                var options = args.Skip(3).ToList();
                switch (args[1])
                {
                    case "launch":
                        return await Launch(host, productId, options);
                    case "running":
                        Console.WriteLine($"running: {host.Launcher.IsRunning(productId)}");
                        return 0;
                    case "validate":
                        var game = host.Launcher.ValidateEntitlement(productId);
                        Console.WriteLine(game == null ? $"no entitlement for {productId}" : $"entitled: {game.Title}");
                        return 0;
                    case "entitlement":
                        var found = await host.Launcher.TryGetCachedEntitlementAsync(productId, updateCacheOnHit: options.Contains("--sync-on-hit"));
                        Console.WriteLine(found == null ? $"no entitlement for {productId}" : $"found: {found.ProductId} {found.Title}");
                        return 0;
                    default:
                        Console.Error.WriteLine(Usage);
                        return 2;
                }
            }
            finally
            {
                Log.CloseAndFlush();
            }
        }

        private static async Task<int> Launch(Host host, ProductId productId, List<string> options)
        {
            bool checkForUpdates = false, onlyArgs = false;
            string developerDir = null;
            // Leading options are read one per pass; the first other word, or --dev with no value
            // after it, stops the loop, and it and all later words become game arguments, so --dev
            // D x gives developerDir D and args [x].
            for (; options.Count > 0; options.RemoveAt(0))
            {
                if (options[0] == "--check-updates")
                {
                    checkForUpdates = true;
                }
                else if (options[0] == "--only-args")
                {
                    onlyArgs = true;
                }
                else if (options[0] == "--dev" && options.Count > 1)
                {
                    developerDir = options[1];
                    options.RemoveAt(0);
                }
                else
                {
                    break;
                }
            }

            using (host.Hub.Subscribe<MessageLaunchProductFailed>(m => Console.WriteLine($"MessageLaunchProductFailed: {m.ProductId} {m.Result} ({m.ShortcutName})")))
            {
                var result = await host.Launcher.LaunchProduct(productId, options.ToArray(), onlyArgs, checkForUpdates, developerDir);
                Console.WriteLine($"result: {result}");
                if (result != ELaunchProductResult.Success)
                {
                    return 1;
                }
            }

            // Polled each second; OnProductProcessFinished runs only once the game is gone, and
            // not at all after a failed launch.
            while (host.Launcher.IsRunning(productId))
            {
                await Task.Delay(1000);
            }
            host.Launcher.OnProductProcessFinished(productId);
            Console.WriteLine($"game exited; sessions left: {host.Sessions.Stored.Count}");
            return 0;
        }
    }
}
