// Stand-in for the app's utilities (Amazon.Fuel.Common.Utilities): how a launch result is counted.
using Amazon.Fuel.Common.Data;

namespace Amazon.Fuel.Common.Utilities
{
    public static class LaunchProductResultExtensions
    {
        /// <summary>
        /// True for the failures that point to a fault, false for the ones that the user or the machine causes.
        /// </summary>
        public static bool IsUnexpectedFailure(this ELaunchProductResult result)
        {
            switch (result)
            {
                case ELaunchProductResult.InvalidLaunchConfig:
                case ELaunchProductResult.MissingMainExecutable:
                case ELaunchProductResult.ExecutableNotFound:
                case ELaunchProductResult.LaunchException:
                case ELaunchProductResult.LaunchFailed:
                case ELaunchProductResult.CheckForUpdatesUnexpectedFailure:
                    return true;
                default:
                    return false;
            }
        }
    }
}
