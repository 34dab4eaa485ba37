// The example host: the server's part and no more. It reads an .ini file, starts the engine
// stand-in with the host's services, loads the extension package, configures one SAML2 provider
// per section and serves them until Enter is pressed.
namespace Example
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Security.Cryptography.X509Certificates;
    using Dundas.BI;
    using Dundas.BI.AccountServices.Extensibility;
    using Dundas.BI.AuthBridge.Saml2Protocols;
    using Microsoft.Owin.Hosting;
    using Owin;

    internal static class Program
    {
        private static int Main(string[] args)
        {
            // The first command-line argument names the .ini file; without one, example.ini in the
            // working directory is read.
            var sections = ReadIni(args.Length > 0 ? args[0] : "example.ini");
            // ReadIni always seeds the empty-named section, so this lookup works even for a file
            // with only sections. The keys before the first "[section]" configure the host itself.
            var host = sections[string.Empty];
            // bridgeUri is required: a missing key throws KeyNotFoundException before anything
            // starts. The same URI is both the OWIN listen address and the service's
            // AuthenticationBridgeUri.
            var bridgeUri = new Uri(host["bridgeUri"]);
            var applicationInfo = new ApplicationInfo { MaintainerEmailAddress = host.TryGetValue("maintainerEmailAddress", out string email) ? email : null };
            if (host.TryGetValue("signingCertificate", out string pfxPath))
            {
                // The certificate is loaded from a PFX file, with a null password when no
                // signingCertificatePassword is configured.
                applicationInfo.SigningCertificate = new X509Certificate2(pfxPath, host.TryGetValue("signingCertificatePassword", out string password) ? password : null);
            }
            // The plug-in finds these services through Engine.Current, and each key is the
            // interface type it asks for.
            var services = new Dictionary<Type, object>
            {
                [typeof(ILoggingService)] = new ConsoleLoggingService(),
                [typeof(IApplicationInfoService)] = applicationInfo,
                [typeof(IFederatedAuthenticationService)] = new FederatedAuthenticationService { AuthenticationBridgeUri = bridgeUri },
            };

            // The engine must be running before the package loads and providers are configured.
            // Disposing it at the end clears Engine.Current.
            using (Engine.Start(services))
            {
                var package = new Saml2AuthBridgeProtocolsPackage();
                package.OnLoaded();
                Console.WriteLine(package.DisplayName + " " + package.Version);

                // Each named section becomes one SAML2 provider, with the section name as its Id
                // and that section's keys as its properties. For example, "[idp1]" with
                // "metadata=x" gives provider idp1 with one property.
                var providers = sections.Where(section => section.Key.Length > 0).Select(section => new FederatedAuthenticationProvider
                {
                    Id = section.Key,
                    ProtocolId = "SAML2",
                    Properties = section.Value,
                }).ToList();
                IDisposable server;
                try
                {
                    server = WebApp.Start(bridgeUri.AbsoluteUri, app =>
                    {
                        // This middleware is registered first. After await next(), every later
                        // middleware, including each provider's, has handled the request, so any
                        // sign-in it made can be printed.
                        app.Use(async (context, next) =>
                        {
                            await next();
                            PrintSignIn(context.Authentication.SignedIn);
                        });
                        foreach (var provider in providers)
                        {
                            // Each provider gets its own protocol instance, stamped with the
                            // package Id.
                            new Saml2Protocol { PackageId = package.Id }.Configure(app, provider);
                        }
                    });
                }
                catch (Exception ex)
                {
                    // A failure to start the server or configure a provider ends the program with
                    // exit code 1. The enclosing using still disposes the engine.
                    Console.Error.WriteLine(ex.Message);
                    return 1;
                }

                using (server)
                {
                    foreach (var provider in providers)
                    {
                        // Each metadata URL joins the base URI, without its trailing slash, to the
                        // provider's metadata path.
                        Console.WriteLine(provider.Id + " metadata: " + bridgeUri.AbsoluteUri.TrimEnd('/') + new Saml2Protocol().GetMetadataPath(provider));
                    }
                    Console.WriteLine("Serving " + bridgeUri.AbsoluteUri + "; press Enter to stop.");
                    // The server keeps running until a line is read from the console.
                    Console.ReadLine();
                }
            }
            return 0;
        }

        private static void PrintSignIn(System.Security.Claims.ClaimsIdentity identity)
        {
            // Requests that sign no one in give a null identity and print nothing.
            if (identity == null)
            {
                return;
            }
            // The provider Id comes from the claim the protocol sets. If that claim is absent, the
            // line ends after "with provider ".
            Console.WriteLine("Signed in: " + identity.Name + " with provider " + identity.FindFirst(FederatedAuthenticationProtocol.ProviderIdClaimType)?.Value);
            foreach (var claim in identity.Claims)
            {
                Console.WriteLine("  " + claim.Type + ": " + claim.Value);
            }
        }

        /// <summary>Reads "key=value" lines: those before any "[section]" go under the empty name.</summary>
        private static Dictionary<string, Dictionary<string, string>> ReadIni(string path)
        {
            var sections = new Dictionary<string, Dictionary<string, string>> { [string.Empty] = new Dictionary<string, string>() };
            var current = sections[string.Empty];
            // Lines are trimmed, and blank lines and lines starting with ";" are skipped.
            foreach (string line in File.ReadAllLines(path).Select(line => line.Trim()).Where(line => line.Length > 0 && !line.StartsWith(";")))
            {
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    // A repeated section name replaces the earlier section and its keys: two "[a]"
                    // headers keep only the second one's keys.
                    current = sections[line.Substring(1, line.Length - 2)] = new Dictionary<string, string>();
                }
                else if (line.Contains("="))
                {
                    // The key is split at the first "=", so a value may contain "=": "a = b=c"
                    // gives key "a" and value "b=c". A repeated key keeps its last value, and
                    // lines with no "=" are ignored.
                    current[line.Substring(0, line.IndexOf('=')).Trim()] = line.Substring(line.IndexOf('=') + 1).Trim();
                }
            }
            return sections;
        }
    }
}
