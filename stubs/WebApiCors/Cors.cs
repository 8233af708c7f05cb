// Stand-in for the System.Web.Http.Cors library (ASP.NET Web API CORS), which no registry here serves.
// EnableCors adds a message handler that answers a preflight OPTIONS and marks a cross-origin answer
// as the [EnableCors] attribute on the called controller allows.
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http.Cors;
using System.Web.Http.Controllers;

namespace System.Web.Http.Cors
{
    /// <summary>
    /// Here only classes can carry this attribute, and it has no SupportsCredentials,
    /// PreflightMaxAge or ExposedHeaders. The library's EnableCorsAttribute can also go on methods
    /// and has those properties.
    /// </summary>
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

        internal static string[] Split(string values)
        {
            return values.Split(',').Select(x => x.Trim()).Where(x => x.Length > 0).ToArray();
        }

        internal static bool Allows(string[] allowed, IEnumerable<string> values)
        {
            return allowed.Contains("*") || values.All(x => allowed.Contains(x, StringComparer.OrdinalIgnoreCase));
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
            HttpControllerDescriptor controller;
            var routeData = _configuration.Routes.GetRouteData(request);
            if (!request.Headers.TryGetValues("Origin", out origin) || routeData == null || !_configuration.Services.GetHttpControllerSelector().GetControllerMapping().TryGetValue(routeData.Values["controller"] as string ?? "", out controller))
                return await base.SendAsync(request, cancellationToken);
            var policy = controller.GetCustomAttributes<EnableCorsAttribute>().FirstOrDefault();
            if (policy == null || !EnableCorsAttribute.Allows(policy.Origins, origin))
                return await base.SendAsync(request, cancellationToken);

            HttpResponseMessage response;
            if (request.Method == HttpMethod.Options && request.Headers.TryGetValues("Access-Control-Request-Method", out method))
            {
                headers = request.Headers.TryGetValues("Access-Control-Request-Headers", out headers) ? EnableCorsAttribute.Split(string.Join(",", headers)) : new string[0];
                if (!EnableCorsAttribute.Allows(policy.Methods, method) || !EnableCorsAttribute.Allows(policy.Headers, headers))
                    return new HttpResponseMessage(HttpStatusCode.BadRequest);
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
