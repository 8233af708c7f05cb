// Stand-in for the System.Web.Http.Cors library (ASP.NET Web API CORS), which no registry here serves.
// EnableCors adds a message handler that answers a preflight OPTIONS and marks a cross-origin answer
// as the [EnableCors] attribute on the called controller allows.
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http.Controllers;
using System.Web.Http.Cors;
using System.Web.Http.Hosting;

namespace System.Web.Http.Cors
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class EnableCorsAttribute : Attribute
    {
        internal readonly string[] Origins, Headers, Methods;

        public EnableCorsAttribute(string origins, string headers, string methods)
        {
            Origins = Split(origins);
            Headers = Split(headers);
            Methods = Split(methods);
        }

        private static string[] Split(string values)
        {
            return values.Split(',').Select(x => x.Trim()).Where(x => x.Length > 0).ToArray();
        }

        internal static bool Allows(string[] allowed, IEnumerable<string> values)
        {
            return allowed.Contains("*") || values.All(x => allowed.Contains(x.Trim(), StringComparer.OrdinalIgnoreCase));
        }
    }

    internal class CorsMessageHandler : DelegatingHandler
    {
        private readonly HttpConfiguration _configuration;

        public CorsMessageHandler(HttpConfiguration configuration)
        {
            _configuration = configuration;
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            IEnumerable<string> origin, method, headers;
            EnableCorsAttribute policy = request.Headers.TryGetValues("Origin", out origin) ? FindPolicy(request) : null;
            if (policy == null || !EnableCorsAttribute.Allows(policy.Origins, origin))
                return await base.SendAsync(request, cancellationToken);

            HttpResponseMessage response;
            if (request.Method == HttpMethod.Options && request.Headers.TryGetValues("Access-Control-Request-Method", out method))
            {
                if (!request.Headers.TryGetValues("Access-Control-Request-Headers", out headers))
                    headers = new string[0];
                headers = headers.SelectMany(x => x.Split(',')).Select(x => x.Trim()).Where(x => x.Length > 0).ToArray();
                if (!EnableCorsAttribute.Allows(policy.Methods, method) || !EnableCorsAttribute.Allows(policy.Headers, headers))
                    return new HttpResponseMessage(HttpStatusCode.BadRequest) { Content = new StringContent("The CORS policy does not allow this request") };
                response = new HttpResponseMessage(HttpStatusCode.OK);
                response.Headers.Add("Access-Control-Allow-Methods", method);
                if (headers.Any())
                    response.Headers.Add("Access-Control-Allow-Headers", string.Join(",", headers));
            }
            else
                response = await base.SendAsync(request, cancellationToken);
            response.Headers.Add("Access-Control-Allow-Origin", policy.Origins.Contains("*") ? "*" : origin.First());
            return response;
        }

        private EnableCorsAttribute FindPolicy(HttpRequestMessage request)
        {
            var routeData = _configuration.Routes.GetRouteData(request);
            if (routeData == null)
                return null;
            request.Properties[HttpPropertyKeys.HttpRouteDataKey] = routeData;
            try
            {
                HttpControllerDescriptor controller = _configuration.Services.GetHttpControllerSelector().SelectController(request);
                return controller.GetCustomAttributes<EnableCorsAttribute>().FirstOrDefault();
            }
            catch (HttpResponseException)
            {
                return null;
            }
        }
    }
}

namespace System.Web.Http
{
    public static class CorsHttpConfigurationExtensions
    {
        public static void EnableCors(this HttpConfiguration httpConfiguration)
        {
            httpConfiguration.MessageHandlers.Add(new CorsMessageHandler(httpConfiguration));
        }
    }
}
