/*
 * Reports a service usable only if the LicenseChecker answers true and discovery then resolves its
 * address. The license check comes first, so an unlicensed service returns false with no discovery
 * lookup for it.
 */
using Common.ServiceInfrastructure.ConfigurationParts;
using Common.Support.ErrorHandling;
using System.Threading.Tasks;

namespace Common.ServiceInfrastructure.Service
{
    public class ServiceAvailabilityChecker
    {
        private readonly IServiceDiscoveryConfiguration _serviceDiscoveryConfiguration;
        private readonly LicenseChecker _licenseChecker;

        public ServiceAvailabilityChecker(IServiceDiscoveryConfiguration configuration, LicenseChecker licenseChecker)
        {
            _serviceDiscoveryConfiguration = configuration;
            _licenseChecker = licenseChecker;
        }

        public async Task<bool> IsServiceAvailable(string serviceName)
        {
            if (!await _licenseChecker.IsServiceLicensed(serviceName))
            {
                return false;
            }

            try
            {
                // The resolved address is discarded; only whether ServiceException is thrown
                // counts, and other exceptions propagate.
                await new ServiceFinder(_serviceDiscoveryConfiguration).GetServiceUri(serviceName);

                return true;
            }
            catch (ServiceException)
            {
                return false;
            }
        }
    }
}
