// Stand-in for an OWIN host, which no registry here serves: it makes the app builder, runs
// IMS.Startup.Configuration on it and serves what UseWebApi handed on through an HttpListener.
// Usage: mono OwinHost.exe http://127.0.0.1:8088/   (Enter stops it)
using Owin;
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;

namespace OwinHost
{
    public class Program
    {
        private class AppBuilder : IAppBuilder
        {
            public HttpMessageHandler Handler;

            /// <summary>
            /// Each call replaces the handler kept so far and ignores args, so only the last
            /// middleware is served. An OWIN app builder chains every Use into one pipeline and
            /// hands args to the middleware.
            /// </summary>
            public IAppBuilder Use(object middleware, params object[] args)
            {
                Handler = (HttpMessageHandler)middleware;
                return this;
            }
        }

        static void Main(string[] args)
        {
            Start(args[0]);
            Console.WriteLine("Serving IMS.Startup on " + args[0] + "; Enter stops it");
            Console.ReadLine();
        }

        public static HttpListener Start(string url)
        {
            var app = new AppBuilder();
            new IMS.Startup().Configuration(app);
            var invoker = new HttpMessageInvoker(app.Handler);
            var listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                    Serve(invoker, listener.GetContext());
            }) { IsBackground = true }.Start();
            return listener;
        }

        private static async void Serve(HttpMessageInvoker invoker, HttpListenerContext context)
        {
            var request = new HttpRequestMessage(new HttpMethod(context.Request.HttpMethod), context.Request.Url) { Content = new StreamContent(context.Request.InputStream) };
            foreach (string name in context.Request.Headers)
                if (!request.Headers.TryAddWithoutValidation(name, context.Request.Headers.GetValues(name)))
                    request.Content.Headers.TryAddWithoutValidation(name, context.Request.Headers.GetValues(name));
            using (var response = await invoker.SendAsync(request, CancellationToken.None))
            {
                context.Response.StatusCode = (int)response.StatusCode;
                foreach (var header in response.Headers)
                    context.Response.Headers.Add(header.Key, string.Join(",", header.Value));
                if (response.Content != null)
                {
                    context.Response.ContentType = response.Content.Headers.ContentType?.ToString();
                    await response.Content.CopyToAsync(context.Response.OutputStream);
                }
                context.Response.Close();
            }
        }
    }
}
