/*
 * Calls each ServiceQueryRunner query once against the Echo service and prints every answer. The
 * discovery server's base address comes from the first command-line argument and is wrapped in a
 * DiscoveryConfiguration, which the runner uses for its lookups. Each query names the service, a
 * resource, usually a method, and JSON parameters. Calls run one after another; the first one that
 * throws ends the program.
 */
using Common.ServiceInfrastructure.ConfigurationParts;
using Common.ServiceInfrastructure.Service;
using System;
using System.Threading.Tasks;

namespace Example
{
    public class DiscoveryConfiguration : IServiceDiscoveryConfiguration
    {
        public DiscoveryConfiguration(string serviceDiscoveryUri)
        {
            ServiceDiscoveryUri = new Uri(serviceDiscoveryUri);
        }

        public Uri ServiceDiscoveryUri { get; }
    }

    public class Greeting
    {
        public string Text { get; set; }
    }

    public static class Program
    {
        public static async Task Main(string[] args)
        {
            // args[0] must exist and be an absolute URI: with no argument this throws
            // IndexOutOfRangeException, and a malformed one makes new Uri throw
            // UriFormatException.
            var configuration = new DiscoveryConfiguration(args[0]);
            var runner = new ServiceQueryRunner(configuration);

            var greeting = await runner.GetResultFromService<Greeting>("Echo", "greetings", "find", "{\"Text\":\"hello\"}");
            Console.WriteLine($"GetResultFromService: {greeting.Text}");

            var number = await runner.GetIntResultFromService("Echo", "numbers", "find", "42");
            Console.WriteLine($"GetIntResultFromService: {number}");

            var names = await runner.GetEnumerableResultFromService<string>("Echo", "names", "list", "[\"Ada\",\"Grace\"]");
            Console.WriteLine($"GetEnumerableResultFromService: {string.Join(", ", names)}");

            var echoAddress = await runner.GetRawResultFromUri(new UriBuilder(configuration.ServiceDiscoveryUri).WithPathSegment("Echo").Uri);
            Console.WriteLine($"GetRawResultFromUri: {echoAddress}");

            // This overload takes no method name; the call below passes save as the method.
            var posted = await runner.GetResultFromServiceWithComplexParameters<Greeting>("Echo", "greetings", "{\"Text\":\"posted\"}");
            Console.WriteLine($"GetResultFromServiceWithComplexParameters: {posted.Text}");

            var postedWithMethod = await runner.GetResultFromServiceWithComplexParameters<Greeting>("Echo", "greetings", "save", "{\"Text\":\"posted to a method\"}");
            Console.WriteLine($"GetResultFromServiceWithComplexParameters with a method: {postedWithMethod.Text}");
        }
    }
}
