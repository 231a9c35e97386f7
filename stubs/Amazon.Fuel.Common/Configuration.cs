// Stand-in for the app's configuration types (Amazon.Fuel.Common.Configuration): a game's fuel.json.
using System.Collections.Generic;

namespace Amazon.Fuel.Common.Configuration
{
    public class LaunchConfig
    {
        public LaunchCommand Main { get; set; }
        public List<string> Flags { get; set; } = new List<string>();
    }

    public class LaunchCommand
    {
        public string Command { get; set; }
        public List<string> Args { get; set; } = new List<string>();
    }
}
