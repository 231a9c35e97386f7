// Stand-in for the app's metric names (Amazon.Fuel.Common.Constants): the ones the Launcher plug-in counts.
namespace Amazon.Fuel.Common.Constants
{
    public static class MetricStrings
    {
        public const string SOURCE_LaunchGame = "LaunchGame";
        public const string SOURCE_LaunchGameQos = "LaunchGameQos";
        public const string SOURCE_LaunchGameExpectedFailure = "LaunchGameExpectedFailure";
        public const string SOURCE_LaunchGameUnexpectedFailure = "LaunchGameUnexpectedFailure";
        public const string SOURCE_LaunchCheckForUpdates = "LaunchCheckForUpdates";
        public const string METRIC_Start = "Start";
        public const string METRIC_Cancel = "Cancel";
        public const string METRIC_Failure = "Failure";
        public const string METRIC_Availability = "Availability";
        public const string METRIC_AvailabilityIncludingExpectedFailures = "AvailabilityIncludingExpectedFailures";
        public const string METRIC_ExpectedFailure = "ExpectedFailure";
        public const string METRIC_UnexpectedFailure = "UnexpectedFailure";
        public const string METRIC_LaunchExitCodeNonZero = "LaunchExitCodeNonZero";
        public const string METRIC_PREFIX_LaunchProductResult = "LaunchProductResult_";
        public const string PIVOT_ProductId = "ProductId";
    }
}
