/*
 * Configures an OWIN pipeline for Web API with CORS enabled, using the
 * api/{controller}/{action}/{id} route with an optional id, as the self-hosted server does.
 */
using Owin;
using System.Web.Http;

namespace IMS
{
    public class Startup
    {
        public void Configuration(IAppBuilder appBuilder)
        {
            // Configure Web API
            var config = new HttpConfiguration();
            config.EnableCors();
            config.Routes.MapHttpRoute("DefaultApi", "api/{controller}/{action}/{id}", new { id = RouteParameter.Optional });

            appBuilder.UseWebApi(config);
        }
    }
}
