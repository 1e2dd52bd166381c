/*
 * Resolves a service name to its address: it requests the discovery URI with the name appended,
 * for example .../discovery plus Echo gives .../discovery/Echo, then parses the JSON string answer
 * into a Uri.
 */
using Common.ServiceInfrastructure.ConfigurationParts;
using Newtonsoft.Json;
using System;
using System.Threading.Tasks;

namespace Common.ServiceInfrastructure.Service
{
    public class ServiceFinder
    {
        private readonly IServiceDiscoveryConfiguration _serviceDiscoveryConfiguration;

        public ServiceFinder(IServiceDiscoveryConfiguration configuration)
        {
            _serviceDiscoveryConfiguration = configuration;
        }

        public async Task<Uri> GetServiceUri(string serviceName)
        {
            var request = new UriBuilder(_serviceDiscoveryConfiguration.ServiceDiscoveryUri)
                            .WithPathSegment(serviceName);

            var result = await new ServiceQueryRunner(_serviceDiscoveryConfiguration).GetRawResultFromUri(request.Uri);

            return new Uri(JsonConvert.DeserializeObject<string>(result));
        }
    }
}
