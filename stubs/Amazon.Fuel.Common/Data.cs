// Stand-in for the app's data types (Amazon.Fuel.Common.Data): only the members that the Launcher plug-in and its host use.
using System;
using System.Diagnostics;

namespace Amazon.Fuel.Common.Data
{
    /// <summary>
    /// No Equals override: two ProductId objects with the same Id are unequal, so code here
    /// compares Id strings.
    /// </summary>
    public class ProductId
    {
        public ProductId(string id)
        {
            Id = id;
        }

        public string Id { get; }

        public override string ToString()
        {
            return Id;
        }
    }

    public class Game
    {
        public ProductId ProductId { get; set; }
        public string Title { get; set; }
        public string EntitlementId { get; set; }
        public bool IsDeveloper { get; set; }
    }

    public class GameProductInfo
    {
        public ProductId ProductId { get; set; }
        public string Title { get; set; }
    }

    public class GameInstallInfo
    {
        public string InstallDirectory { get; set; }
        public bool Installed { get; set; }
        public string InstallVersion { get; set; }
        public string InstallVersionName { get; set; }
        public string ProductTitle { get; set; }
    }

    public class AmazonUserProfile
    {
        public string Name { get; set; }
        public string UserId { get; set; }
    }

    /// <summary>
    /// What starting a game gave. Disposing it releases the Process object; the game goes on running.
    /// </summary>
    public class LaunchResult : IDisposable
    {
        public enum EStatus
        {
            Success,
            PossiblyBlocked,
            UnexpectedException,
            UserCanceledUac,
            ExecutableNotFound,
            NonZeroExitCode
        }

        public EStatus Status { get; set; }
        public Process Process { get; set; }

        public void Dispose()
        {
            Process?.Dispose();
        }
    }

    public enum ELaunchProductResult
    {
        Success,
        Cancel,
        NotEntitled,
        NotInstalled,
        NotUpToDate,
        NetworkFailure,
        CheckForUpdatesUnexpectedFailure,
        InvalidLaunchConfig,
        MissingMainExecutable,
        ExecutableNotFound,
        Blocked,
        Elevation_UserCanceled,
        LaunchException,
        LaunchFailed
    }

    public enum ECheckUpToDateResult
    {
        UpToDate,
        UpdateAvailable,
        Cancelled,
        Failed,
        NetworkFailure,
        NetworkDisabled
    }

    public enum ERetrieveVersionCondition
    {
        IfMissing
    }
}
