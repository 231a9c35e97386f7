// Stand-in for the client and model of Amazon's software distribution service (Amazon.Fuel.SoftwareDistributionService).
using System.Collections.Generic;
using System.Threading.Tasks;
using Amazon.Fuel.SoftwareDistributionService.Model;

namespace Amazon.Fuel.SoftwareDistributionService.Model
{
    public class GetGameMetadataRequest
    {
        public GetGameMetadataRequest(string entitlementId, string version, string platform)
        {
            EntitlementId = entitlementId;
            Version = version;
            Platform = platform;
        }

        public string EntitlementId { get; }
        public string Version { get; }
        public string Platform { get; }
    }

    public class GetGameMetadataResponse
    {
        public Dictionary<string, string> values { get; set; }
    }
}

namespace Amazon.Fuel.SoftwareDistributionService.Client
{
    public interface ISoftwareDistributionServiceClient
    {
        Task<GetGameMetadataResponse> GetGameMetadata(GetGameMetadataRequest request);
    }
}
