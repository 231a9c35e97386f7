// Stand-in for the contract of the app's game session storage plug-in (Amazon.Fuel.Plugin.GameSessionStorage).
using System;
using System.Collections.Generic;

namespace Amazon.Fuel.Plugin.GameSessionStorage
{
    public class GameSession
    {
        public DateTime Created { get; set; }
        public bool Frozen { get; set; }
        public string ProductId { get; set; }
        public string ProductTitle { get; set; }
        public string ProductVersionId { get; set; }
        public string ProductVersionName { get; set; }
        public string EntitlementId { get; set; }
        public Dictionary<string, string> GameMetadata { get; set; }
        public string UserDisplayName { get; set; }
    }

    public interface IGameSessionStorage
    {
        void SetGameSession(string id, GameSession session);
        void EndSession(string id);
    }
}
