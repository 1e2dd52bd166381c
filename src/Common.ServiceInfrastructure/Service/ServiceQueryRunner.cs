/*
 * Calls other services over HTTP and returns their JSON replies as strings, ints, objects or
 * lists, using Newtonsoft.Json to parse them. Each call looks up the service's base URI through
 * ServiceFinder, builds the path from the route, method and parameter values, and sends a GET, or
 * a POST with a JSON body. If a request fails, the code waits and asks ServiceAvailabilityChecker
 * whether the service is up, then retries once or rethrows the first error. Every call creates and
 * disposes its own HttpClient, so the discovery configuration is the only state calls share.
 */
using Common.ServiceInfrastructure.ConfigurationParts;
using Common.Support.ErrorHandling;
using Humanizer;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

namespace Common.ServiceInfrastructure.Service
{
    public class ServiceQueryRunner
    {
        /// <summary>
        /// Used for every service lookup and availability check; it is never replaced after
        /// construction.
        /// </summary>
        private readonly IServiceDiscoveryConfiguration _serviceDiscoveryConfiguration;

        public ServiceQueryRunner(IServiceDiscoveryConfiguration configuration)
        {
            _serviceDiscoveryConfiguration = configuration;
        }

        /// <summary>
        /// Parameters that are null or empty add no path segment, so the optional parameters may be
        /// left out.
        /// </summary>
        public async Task<TResult> GetResultFromService<TResult>(string serviceName, string routeName, string methodName, string parameter1, string parameter2 = null, string parameter3 = null) where TResult : class
        {
            var result = await GetRawResultFromService(serviceName, routeName, methodName, parameter1, parameter2, parameter3);
            return JsonConvert.DeserializeObject<TResult>(result);
        }

        public async Task<int> GetIntResultFromService(string serviceName, string routeName, string methodName, string parameter1, string parameter2 = null, string parameter3 = null)
        {
            var result = await GetRawResultFromService(serviceName, routeName, methodName, parameter1, parameter2, parameter3);
            return JsonConvert.DeserializeObject<int>(result);
        }

        /// <summary>
        /// This method skips service discovery: it sends a single GET to the given absolute URI,
        /// with no availability check and no retry.
        /// </summary>
        public async Task<string> GetRawResultFromUri(Uri uri, bool shouldBufferHTTPResponse = false, int bufferSize = 307200)
        {
            using var client = new HttpClient();

            client.BaseAddress = uri;
            // The default of 307200 bytes is 300 KB. If buffering a larger body would exceed this
            // limit, HttpClient throws instead of returning content.
            client.MaxResponseContentBufferSize = bufferSize;

            HttpResponseMessage response;

            if (shouldBufferHTTPResponse)
            {
                response = await client.GetAsync(uri);
            }
            else
            {
                response = await client.GetAsync(uri, HttpCompletionOption.ResponseContentRead);
            }

            await response.EnsureSuccessStatusCodeOrThrowServiceException();

            return await response.Content.ReadAsStringAsync();
        }

        /// <summary>
        /// The reply must be a JSON array; each element becomes one TResult in the returned list.
        /// </summary>
        public async Task<List<TResult>> GetEnumerableResultFromService<TResult>(string serviceName, string routeName, string methodName, string parameter1, string parameter2 = null, string parameter3 = null) where TResult : class
        {
            var result = await GetRawResultFromService(serviceName, routeName, methodName, parameter1, parameter2, parameter3);

            return JsonConvert.DeserializeObject<List<TResult>>(result);
        }

        public async Task<TResult> GetResultFromServiceWithComplexParameters<TResult>(string serviceName, string routeName, string content, bool shouldBufferHTTPResponse = false, int bufferSize = 307200)
        {
            // The four strings match the overload below, so the literal "GET" becomes its
            // methodName and is added as a path segment, while the request itself is sent as a
            // POST. That overload's default buffer size applies here.
            return await this.GetResultFromServiceWithComplexParameters<TResult>(serviceName, routeName, "GET", content);
        }

        public async Task<TResult> GetResultFromServiceWithComplexParameters<TResult>(string serviceName, string routeName, string methodName, string content, int bufferSize = 307200)
        {
            var serviceFinder = new ServiceFinder(this._serviceDiscoveryConfiguration);
            var url = await serviceFinder.GetServiceUri(serviceName);

            using var client = new HttpClient();

            client.BaseAddress = url;
            client.MaxResponseContentBufferSize = bufferSize;

            // The path is the route, followed by the method name when it is not empty. For
            // example, route "orders" and method "search" give the segments orders/search on the
            // discovered URI.
            var request = new UriBuilder(url)
                            .WithPathSegment(routeName);

            if (!string.IsNullOrEmpty(methodName))
            {
                request = request.WithPathSegment(methodName);
            }

            // The content is sent as it is, as UTF-8 bytes, so callers must pass JSON that is
            // already serialized.
            var bytes = Encoding.UTF8.GetBytes(content);

            ByteArrayContent contentAsByteArray = new ByteArrayContent(bytes);

            contentAsByteArray.Headers.ContentType = new MediaTypeHeaderValue("application/json");

            HttpResponseMessage response = null;

            // The loop runs at most one retry. Every path through it ends in a break or a throw.
            while (true)
            {
                Exception exception;

                try
                {
                    response = await client.PostAsync(request.Uri, contentAsByteArray);

                    await response.EnsureSuccessStatusCodeOrThrowServiceException();

                    break;
                }
                catch (Exception ex)
                {
                    // Any exception from sending the request or from the status check is kept, so
                    // it can be rethrown if the service turns out to be down.
                    exception = ex;
                }

                // The two delays add up to a 10-second wait before the retry: 4 seconds before the
                // availability check and 6 seconds after it.
                await Task.Delay(4000);

                // A new checker, with its own LicenseChecker, is built on each failure from the
                // same configuration.
                var serviceAvailabilityChecker = new ServiceAvailabilityChecker(_serviceDiscoveryConfiguration, new LicenseChecker(_serviceDiscoveryConfiguration));

                var goAhead = await serviceAvailabilityChecker.IsServiceAvailable(serviceName);

                if (!goAhead)
                {
                    // The service is reported as unavailable, so the first error is rethrown and
                    // no retry is made.
                    throw exception;
                }

                await Task.Delay(6000);

                // The same content object is posted again. If this second attempt fails, its
                // exception reaches the caller directly.
                response = await client.PostAsync(request.Uri, contentAsByteArray);

                await response.EnsureSuccessStatusCodeOrThrowServiceException();

                break;
            }

            if (response == null)
            {
                return default(TResult);
            }

            var result = await response.Content.ReadAsStringAsync();
            // The result is the JSON body of whichever attempt succeeded.
            return JsonConvert.DeserializeObject<TResult>(result);
        }

        /// <summary>
        /// This is the shared GET path for the three typed public methods; they differ only in how
        /// they deserialize the string it returns.
        /// </summary>
        private async Task<string> GetRawResultFromService(string serviceName, string routeName, string methodName, string parameter1, string parameter2, string parameter3, bool shouldBufferHTTPResponse = false, int bufferSize = 307200)
        {
            var serviceFinder = new ServiceFinder(this._serviceDiscoveryConfiguration);
            var url = await serviceFinder.GetServiceUri(serviceName);

            using var client = new HttpClient();

            client.BaseAddress = url;
            client.MaxResponseContentBufferSize = bufferSize;

            var request = new UriBuilder(url)
                            .WithPathSegment(routeName);

            if (!string.IsNullOrEmpty(methodName))
            {
                request = request.WithPathSegment(methodName);
            }

            // The segments are added in a fixed order: route, method, then parameters 1 to 3. A
            // blank value is skipped, so a later parameter moves up a position in the path.
            if (!string.IsNullOrEmpty(parameter1))
            {
                request = request.WithPathSegment(parameter1);
            }

            if (!string.IsNullOrEmpty(parameter2))
            {
                request = request.WithPathSegment(parameter2);
            }

            if (!string.IsNullOrEmpty(parameter3))
            {
                request = request.WithPathSegment(parameter3);
            }

            HttpResponseMessage response = null;

            while (true)
            {
                Exception exception;

                try
                {
                    if (shouldBufferHTTPResponse)
                    {
                        response = await client.GetAsync(request.Uri);
                    }
                    else
                    {
                        response = await client.GetAsync(request.Uri, HttpCompletionOption.ResponseContentRead);
                    }

                    await response.EnsureSuccessStatusCodeOrThrowServiceException();

                    break;
                }
                catch (Exception ex)
                {
                    exception = ex;
                }

                // This retry sequence is the same as in the POST overload: wait, check
                // availability, then either rethrow the first error or wait again and make one
                // more try.
                await Task.Delay(4000);

                var serviceAvailabilityChecker = new ServiceAvailabilityChecker(_serviceDiscoveryConfiguration, new LicenseChecker(_serviceDiscoveryConfiguration));

                var goAhead = await serviceAvailabilityChecker.IsServiceAvailable(serviceName);

                if (!goAhead)
                {
                    throw exception;
                }

                await Task.Delay(6000);

                // The retry sends a plain GET; its status check throws to the caller if it fails.
                response = await client.GetAsync(request.Uri);

                await response.EnsureSuccessStatusCodeOrThrowServiceException();

                break;
            }

            if (response == null)
            {
                return null;
            }

            return await response.Content.ReadAsStringAsync();
        }
    }
}
