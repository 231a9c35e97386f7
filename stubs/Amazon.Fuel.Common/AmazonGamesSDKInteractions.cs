// Stand-in for the contract of the app's games SDK plug-in (Amazon.Fuel.Plugin.AmazonGamesSDKInteractions).
namespace Amazon.Fuel.Plugin.AmazonGamesSDKInteractions
{
    public interface IAmazonGamesSDKInteractions
    {
        void OnGameLaunched(string gameSession, string productId, string title, bool isDeveloper);
        void OnGameClosed(string gameSession);
    }
}
