/*
 * Runs an in-process test environment for SAML2 sign-in. The constructor picks a free loopback
 * port, builds the base URL from it and starts an engine whose federated authentication service
 * points at that URL. Serve then starts an OWIN web app on the same URL, with one SAML2 protocol
 * per provider and a middleware that records who signed in. Tests send requests through Client,
 * which neither follows redirects nor keeps cookies, so each response can be inspected as is.
 * Dispose stops the server, if one was started, and then the engine.
 */
namespace Tests
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using System.Net.Http;
    using System.Net.Sockets;
    using System.Security.Claims;
    using System.Security.Cryptography.X509Certificates;
    using Dundas.BI;
    using Dundas.BI.AccountServices.Extensibility;
    using Dundas.BI.AuthBridge.Saml2Protocols;
    using Microsoft.Owin.Hosting;
    using Owin;

    /// <summary>The host's part for a test: an engine with its services, and the pipeline served on a loopback port.</summary>
    internal sealed class TestHost : IDisposable
    {
        /// <summary>
        /// Loaded once per AppDomain from the data folder under the base directory; SpCertificate
        /// becomes the application's signing certificate through ApplicationInfo.
        /// </summary>
        public static readonly X509Certificate2 SpCertificate = new X509Certificate2(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "sp.pfx"), "test");
        public static readonly X509Certificate2 IdpCertificate = new X509Certificate2(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "idp.pfx"), "test");

        private readonly Engine engine;
        private IDisposable server;

        public TestHost()
        {
            // Port 0 lets the OS assign a free port. The listener is stopped once the port is
            // read, so the web app can bind it later.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            BaseUrl = "http://localhost:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/AuthBridge/";
            listener.Stop();
            // Property initializers run before this body, so Log and ApplicationInfo are already
            // set here. BaseUrl must be set first because the service's bridge URI is built from
            // it.
            engine = Engine.Start(new Dictionary<Type, object>
            {
                [typeof(ILoggingService)] = Log,
                [typeof(IApplicationInfoService)] = ApplicationInfo,
                [typeof(IFederatedAuthenticationService)] = new FederatedAuthenticationService { AuthenticationBridgeUri = new Uri(BaseUrl) },
            });
        }

        public string BaseUrl { get; }

        public ApplicationInfo ApplicationInfo { get; } = new ApplicationInfo { SigningCertificate = SpCertificate, MaintainerEmailAddress = "admin@example.com" };

        public ConsoleLoggingService Log { get; } = new ConsoleLoggingService();

        public ClaimsIdentity SignedIn { get; private set; }

        public HttpClient Client { get; } = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false });

        /// <summary>A provider with an IdP entity ID and SSO URL, and the given properties beside or instead of them.</summary>
        public static FederatedAuthenticationProvider Provider(string id, params string[] keysAndValues)
        {
            var properties = new Dictionary<string, string>
            {
                ["idpEntityId"] = "https://idp.example.com/",
                ["idpSingleSignOnServiceUrl"] = "https://idp.example.com/sso",
            };
            // Arguments are read as key/value pairs, so an odd count throws. For example,
            // ("idpEntityId", null, "x", "y") drops the entity ID, adds x=y and keeps the SSO URL.
            for (int i = 0; i < keysAndValues.Length; i += 2)
            {
                properties[keysAndValues[i]] = keysAndValues[i + 1];
            }
            // The keys are copied with ToList because removing entries while enumerating the
            // dictionary would throw.
            foreach (var key in properties.Where(pair => pair.Value == null).Select(pair => pair.Key).ToList())
            {
                properties.Remove(key);
            }
            return new FederatedAuthenticationProvider { Id = id, ProtocolId = "SAML2", Properties = properties };
        }

        /// <summary>Configures the providers as the host does, and serves them.</summary>
        public TestHost Serve(params FederatedAuthenticationProvider[] providers)
        {
            var package = new Saml2AuthBridgeProtocolsPackage();
            package.OnLoaded();
            server = WebApp.Start(BaseUrl, app =>
            {
                app.Use(async (context, next) =>
                {
                    await next();
                    // This runs after the rest of the pipeline has handled the request. The ??
                    // keeps the first identity signed in, so later requests do not replace it.
                    SignedIn = SignedIn ?? context.Authentication.SignedIn;
                });
                foreach (var provider in providers)
                {
                    new Saml2Protocol { PackageId = package.Id }.Configure(app, provider);
                }
            });
            return this;
        }

        public void Dispose()
        {
            // The server is null when Serve was never called.
            server?.Dispose();
            engine.Dispose();
        }
    }
}
