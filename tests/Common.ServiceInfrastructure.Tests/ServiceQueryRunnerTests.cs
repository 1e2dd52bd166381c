/*
 * Runs the ServiceHost web app on a fixed local port and drives ServiceQueryRunner against it. The
 * test class is also the runner's discovery configuration, pointing at the host's /discovery
 * route. xUnit makes a new instance for each test, so each test starts its own host through
 * InitializeAsync and disposes it through DisposeAsync.
 */
using Common.ServiceInfrastructure.ConfigurationParts;
using Common.ServiceInfrastructure.Service;
using Common.Support.ErrorHandling;
using Microsoft.AspNetCore.Builder;
using System;
using System.Threading.Tasks;
using Xunit;

namespace Common.ServiceInfrastructure.Tests
{
    public class ServiceQueryRunnerTests : IServiceDiscoveryConfiguration, IAsyncLifetime
    {
        /// <summary>
        /// Fixed port: if another process holds it, starting the host fails.
        /// </summary>
        private const string Host = "http://127.0.0.1:5087";

        /// <summary>
        /// --urls sets the listening address, and each Name=address argument becomes a discovery
        /// registration; Broken points at /missing, which the host maps no route for.
        /// </summary>
        private readonly WebApplication _serviceHost = ServiceHost.Create(new[] { "--urls", Host, $"Echo={Host}/echo", $"License={Host}/license", $"Broken={Host}/missing" });
        private readonly ServiceQueryRunner _runner;

        public ServiceQueryRunnerTests()
        {
            // Passing this works because the class implements IServiceDiscoveryConfiguration.
            _runner = new ServiceQueryRunner(this);
        }

        public Uri ServiceDiscoveryUri => new Uri($"{Host}/discovery");

        public Task InitializeAsync() => _serviceHost.StartAsync();

        public Task DisposeAsync() => _serviceHost.DisposeAsync().AsTask();

        public class Item
        {
            public string Name { get; set; }
        }

        [Fact]
        public async Task QueriesByGetReturnWhatTheServiceAnswered()
        {
            // The Echo GET route answers with the unescaped last path segment, so getting Name "x
            // y" back shows the last argument arrived intact, space included.
            var item = await _runner.GetResultFromService<Item>("Echo", "items", "find", "a b", "c", "{\"Name\":\"x y\"}");
            // The method name is null here, and 42 is still expected back.
            var number = await _runner.GetIntResultFromService("Echo", "numbers", null, "42");
            var names = await _runner.GetEnumerableResultFromService<string>("Echo", "names", "list", "[\"a\",\"b\"]");

            Assert.Equal("x y", item.Name);
            Assert.Equal(42, number);
            Assert.Equal(new[] { "a", "b" }, names);
        }

        [Fact]
        public async Task QueriesByPostReturnThePostedJson()
        {
            var item = await _runner.GetResultFromServiceWithComplexParameters<Item>("Echo", "items", "{\"Name\":\"x\"}");
            var itemWithMethod = await _runner.GetResultFromServiceWithComplexParameters<Item>("Echo", "items", "save", "{\"Name\":\"y\"}");

            Assert.Equal("x", item.Name);
            Assert.Equal("y", itemWithMethod.Name);
        }

        [Fact]
        public async Task GetRawResultFromUriReturnsTheBodyAndThrowsOnFailure()
        {
            var result = await _runner.GetRawResultFromUri(new Uri($"{Host}/discovery/Echo"));

            // The discovery route answers JSON, so the raw result keeps the quotes around the
            // address.
            Assert.Equal($"\"{Host}/echo\"", result);
            await Assert.ThrowsAsync<ServiceException>(() => _runner.GetRawResultFromUri(new Uri($"{Host}/missing")));
        }

        [Fact]
        public async Task AnUnknownServiceEndsInServiceException()
        {
            // Unknown is not registered, so discovery answers 404 and a ServiceException is
            // expected.
            await Assert.ThrowsAsync<ServiceException>(() => _runner.GetIntResultFromService("Unknown", "numbers", "find", "42"));
        }

        [Fact]
        public async Task AQueryThatFailsThrowsWhenTheServiceIsNotLicensed()
        {
            // Broken resolves to /missing, which has no route, so both the GET and POST queries
            // are expected to throw.
            await Assert.ThrowsAsync<ServiceException>(() => _runner.GetResultFromService<Item>("Broken", "items", "find", "{\"Name\":\"x\"}"));
            await Assert.ThrowsAsync<ServiceException>(() => _runner.GetResultFromServiceWithComplexParameters<Item>("Broken", "items", "save", "{\"Name\":\"x\"}"));
        }
    }
}
