/*
 * Supplies the discovery server's base address, to which lookups append service names.
 */
using System;

namespace Common.ServiceInfrastructure.ConfigurationParts
{
    public interface IServiceDiscoveryConfiguration
    {
        Uri ServiceDiscoveryUri { get; }
    }
}
