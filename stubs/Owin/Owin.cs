// Stand-in for the Owin and Web API OWIN libraries, which no registry here serves: the app builder an OWIN host
// hands to Startup, and UseWebApi, which hands it the configured Web API as a message handler to serve.
using System.Web.Http;

namespace Owin
{
    public interface IAppBuilder
    {
        IAppBuilder Use(object middleware, params object[] args);
    }

    public static class WebApiAppBuilderExtensions
    {
        public static IAppBuilder UseWebApi(this IAppBuilder builder, HttpConfiguration configuration)
        {
            return builder.Use(new HttpServer(configuration));
        }
    }
}
