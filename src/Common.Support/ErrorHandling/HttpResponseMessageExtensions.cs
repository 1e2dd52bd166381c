/*
 * Turns a non-success response into a ServiceException whose message joins status code, reason
 * phrase and body, for example "404 Not Found: " when the body is empty.
 */
using System.Net.Http;
using System.Threading.Tasks;

namespace Common.Support.ErrorHandling
{
    public static class HttpResponseMessageExtensions
    {
        public static async Task EnsureSuccessStatusCodeOrThrowServiceException(this HttpResponseMessage response)
        {
            if (response.IsSuccessStatusCode)
            {
                return;
            }

            var body = await response.Content.ReadAsStringAsync();

            throw new ServiceException($"{(int)response.StatusCode} {response.ReasonPhrase}: {body}");
        }
    }
}
