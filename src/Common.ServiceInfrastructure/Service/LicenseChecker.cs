/*
 * Asks the license server whether a named service may be used. It finds the server's address
 * through discovery under the name License, appends the service name as a path segment and reads
 * the raw JSON answer as a boolean. ServiceException and HttpRequestException become false; other
 * exceptions propagate.
 */
using Common.ServiceInfrastructure.ConfigurationParts;
using Common.Support.ErrorHandling;
using Newtonsoft.Json;
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace Common.ServiceInfrastructure.Service
{
    public class LicenseChecker
    {
        private readonly IServiceDiscoveryConfiguration _serviceDiscoveryConfiguration;

        public LicenseChecker(IServiceDiscoveryConfiguration configuration)
        {
            _serviceDiscoveryConfiguration = configuration;
        }

        public async Task<bool> IsServiceLicensed(string serviceName)
        {
            try
            {
                // Each call builds a new ServiceFinder and looks the address up again; nothing is
                // cached.
                var licenseServerUri = await new ServiceFinder(_serviceDiscoveryConfiguration).GetServiceUri("License");

                var request = new UriBuilder(licenseServerUri)
                                .WithPathSegment(serviceName);

                var result = await new ServiceQueryRunner(_serviceDiscoveryConfiguration).GetRawResultFromUri(request.Uri);

                // A body of true gives true; a body that is not a JSON boolean throws here and is
                // not caught below.
                return JsonConvert.DeserializeObject<bool>(result);
            }
            catch (Exception ex) when (ex is ServiceException || ex is HttpRequestException)
            {
                return false;
            }
        }
    }
}
