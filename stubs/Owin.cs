// Small working replacement for OWIN and Katana (Owin, Microsoft.Owin, Microsoft.Owin.Security,
// Microsoft.Owin.Hosting), which no registry here serves: the middleware pipeline, the request and
// response that the plug-in, the Kentor replacement and the example use, and a host that serves
// the pipeline over System.Net.HttpListener. Only the members that those callers use.
namespace Owin
{
    using System;
    using System.Threading.Tasks;
    using Microsoft.Owin;

    public interface IAppBuilder
    {
        /// <summary>Adds a middleware: a type derived from OwinMiddleware, built with the next middleware and then args.</summary>
        IAppBuilder Use(object middleware, params object[] args);
    }

    public static class AppBuilderUseExtensions
    {
        public static IAppBuilder Use<T>(this IAppBuilder app, params object[] args) => app.Use(typeof(T), args);

        /// <summary>Adds a middleware written as a function of the context and the rest of the pipeline.</summary>
        public static IAppBuilder Use(this IAppBuilder app, Func<IOwinContext, Func<Task>, Task> handler) => app.Use(typeof(HandlerMiddleware), handler);
    }
}

namespace Microsoft.Owin
{
    using System;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Threading.Tasks;
    using Microsoft.Owin.Security;

    public abstract class OwinMiddleware
    {
        protected OwinMiddleware(OwinMiddleware next)
        {
            Next = next;
        }

        protected OwinMiddleware Next { get; }

        public abstract Task Invoke(IOwinContext context);
    }

    internal sealed class HandlerMiddleware : OwinMiddleware
    {
        private readonly Func<IOwinContext, Func<Task>, Task> handler;

        public HandlerMiddleware(OwinMiddleware next, Func<IOwinContext, Func<Task>, Task> handler) : base(next)
        {
            this.handler = handler;
        }

        public override Task Invoke(IOwinContext context) => handler(context, () => Next.Invoke(context));
    }

    /// <summary>The end of every pipeline: a request that no middleware answered gets 404.</summary>
    internal sealed class NotFoundMiddleware : OwinMiddleware
    {
        public NotFoundMiddleware() : base(null) { }

        public override Task Invoke(IOwinContext context)
        {
            context.Response.StatusCode = 404;
            return Task.FromResult(0);
        }
    }

    public interface IOwinContext
    {
        OwinRequest Request { get; }

        OwinResponse Response { get; }

        AuthenticationManager Authentication { get; }
    }

    internal sealed class OwinContext : IOwinContext
    {
        public OwinContext(OwinRequest request)
        {
            Request = request;
        }

        public OwinRequest Request { get; }

        public OwinResponse Response { get; set; } = new OwinResponse();

        public AuthenticationManager Authentication { get; } = new AuthenticationManager();
    }

    public sealed class OwinRequest
    {
        private readonly Stream body;

        internal OwinRequest(Uri uri, string method, string pathBase, string cookieHeader, Stream body)
        {
            Uri = uri;
            Method = method;
            PathBase = pathBase;
            Path = uri.AbsolutePath.StartsWith(pathBase, StringComparison.OrdinalIgnoreCase) ? "/" + uri.AbsolutePath.Substring(pathBase.Length).TrimStart('/') : uri.AbsolutePath;
            Query = ParsePairs(uri.Query.TrimStart('?'), '&');
            Cookies = ParsePairs(cookieHeader?.Replace(" ", ""), ';');
            this.body = body;
        }

        public Uri Uri { get; }

        public string Method { get; }

        /// <summary>The application's base path, such as "/AuthBridge", or empty.</summary>
        public string PathBase { get; }

        /// <summary>The path below <see cref="PathBase"/>, starting with "/".</summary>
        public string Path { get; }

        public IDictionary<string, string> Query { get; }

        public IDictionary<string, string> Cookies { get; }

        /// <summary>Reads the body as an application/x-www-form-urlencoded form.</summary>
        public async Task<IDictionary<string, string>> ReadFormAsync()
        {
            using (var reader = new StreamReader(body, Encoding.UTF8))
            {
                return ParsePairs(await reader.ReadToEndAsync(), '&');
            }
        }

        private static IDictionary<string, string> ParsePairs(string text, char separator)
        {
            var pairs = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (string part in (text ?? string.Empty).Split(separator).Where(part => part.Length > 0))
            {
                int equals = part.IndexOf('=');
                string key = equals < 0 ? part : part.Substring(0, equals);
                pairs[Decode(key)] = equals < 0 ? string.Empty : Decode(part.Substring(equals + 1));
            }
            return pairs;
        }

        private static string Decode(string text) => Uri.UnescapeDataString(text.Replace('+', ' '));
    }

    public sealed class OwinResponse
    {
        public OwinResponse()
        {
            Cookies = new ResponseCookieCollection(Headers);
        }

        public int StatusCode { get; set; } = 200;

        public string ContentType { get; set; }

        public NameValueCollection Headers { get; } = new NameValueCollection();

        public ResponseCookieCollection Cookies { get; }

        internal StringBuilder Body { get; } = new StringBuilder();

        public void Write(string text) => Body.Append(text);
    }

    public sealed class CookieOptions
    {
        public bool HttpOnly { get; set; }

        /// <summary>The path that the cookie is sent to; "/", the whole site, by default.</summary>
        public string Path { get; set; } = "/";
    }

    /// <summary>Writes the Set-Cookie headers of a response.</summary>
    public sealed class ResponseCookieCollection
    {
        private readonly NameValueCollection headers;

        internal ResponseCookieCollection(NameValueCollection headers)
        {
            this.headers = headers;
        }

        public void Append(string key, string value, CookieOptions options) => Add(key + "=" + Uri.EscapeDataString(value), options);

        /// <summary>Tells the browser to drop the cookie, by setting it empty and expired.</summary>
        public void Delete(string key, CookieOptions options) => Add(key + "=; expires=Thu, 01 Jan 1970 00:00:00 GMT", options);

        private void Add(string cookie, CookieOptions options)
        {
            headers.Add("Set-Cookie", cookie + (options.Path == null ? string.Empty : "; path=" + options.Path) + (options.HttpOnly ? "; HttpOnly" : string.Empty));
        }
    }
}

namespace Microsoft.Owin.Security
{
    using System.Security.Claims;

    public enum AuthenticationMode
    {
        Active,
        Passive,
    }

    /// <summary>Carries a sign-in from a middleware back to the host's middleware before it.</summary>
    public sealed class AuthenticationManager
    {
        /// <summary>The identity that a middleware signed in during this request, or null.</summary>
        public ClaimsIdentity SignedIn { get; private set; }

        public void SignIn(ClaimsIdentity identity)
        {
            SignedIn = identity;
        }
    }
}

namespace Microsoft.Owin.Hosting
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using System.Text;
    using System.Threading.Tasks;
    using global::Owin;

    public static class WebApp
    {
        /// <summary>Builds the pipeline and serves it on the URL (such as "http://localhost:8080/AuthBridge/") until disposed.</summary>
        public static IDisposable Start(string url, Action<IAppBuilder> startup)
        {
            var builder = new AppBuilder();
            startup(builder);
            OwinMiddleware pipeline = builder.Build();

            var listener = new HttpListener();
            listener.Prefixes.Add(url.EndsWith("/", StringComparison.Ordinal) ? url : url + "/");
            listener.Start();
            string pathBase = new Uri(url).AbsolutePath.TrimEnd('/');
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext http;
                    try
                    {
                        http = await listener.GetContextAsync();
                    }
                    catch (Exception) when (!listener.IsListening)
                    {
                        return;
                    }
                    _ = Task.Run(() => ServeAsync(http, pipeline, pathBase));
                }
            });
            return listener;
        }

        private static async Task ServeAsync(HttpListenerContext http, OwinMiddleware pipeline, string pathBase)
        {
            var request = http.Request;
            var context = new OwinContext(new OwinRequest(request.Url, request.HttpMethod, pathBase, request.Headers["Cookie"], request.InputStream));
            try
            {
                await pipeline.Invoke(context);
            }
            catch (Exception)
            {
                context.Response = new OwinResponse { StatusCode = 500 };
            }

            var response = http.Response;
            response.StatusCode = context.Response.StatusCode;
            if (context.Response.ContentType != null)
            {
                response.ContentType = context.Response.ContentType;
            }
            foreach (string name in context.Response.Headers)
            {
                foreach (string value in context.Response.Headers.GetValues(name))
                {
                    response.AppendHeader(name, value);
                }
            }
            byte[] body = Encoding.UTF8.GetBytes(context.Response.Body.ToString());
            response.ContentLength64 = body.Length;
            await response.OutputStream.WriteAsync(body, 0, body.Length);
            response.Close();
        }

        private sealed class AppBuilder : IAppBuilder
        {
            private readonly List<object[]> registrations = new List<object[]>();

            public IAppBuilder Use(object middleware, params object[] args)
            {
                registrations.Add(new[] { middleware }.Concat(args).ToArray());
                return this;
            }

            /// <summary>Builds the chain from the last middleware back, each given the one after it.</summary>
            public OwinMiddleware Build()
            {
                OwinMiddleware next = new NotFoundMiddleware();
                for (int i = registrations.Count - 1; i >= 0; i--)
                {
                    object[] constructorArgs = registrations[i].ToArray();
                    constructorArgs[0] = next;
                    next = (OwinMiddleware)Activator.CreateInstance((Type)registrations[i][0], constructorArgs);
                }
                return next;
            }
        }
    }
}
