// Small working replacement for Kentor AuthServices, which no registry here serves: own code,
// written from the plug-in's calls. This file: the OWIN middleware and its options.
namespace Kentor.AuthServices.WebSso
{
    using System.Security.Claims;

    public enum Saml2BindingType
    {
        HttpRedirect,
    }

    /// <summary>What a command answers: a content, or a redirect and the principal that signed in.</summary>
    public class CommandResult
    {
        public string Content { get; set; }

        public string ContentType { get; set; }

        public string Location { get; set; }

        public ClaimsPrincipal Principal { get; set; }
    }
}

namespace Kentor.AuthServices.Owin
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;
    using System.Security.Cryptography;
    using System.Security.Cryptography.X509Certificates;
    using System.Security.Cryptography.Xml;
    using System.Text;
    using System.Threading.Tasks;
    using System.Xml;
    using System.Xml.Linq;
    using global::Kentor.AuthServices.Configuration;
    using global::Kentor.AuthServices.Metadata;
    using global::Kentor.AuthServices.WebSso;
    using global::Microsoft.Owin;
    using global::Microsoft.Owin.Security;
    using global::Owin;

    public class KentorAuthServicesNotifications
    {
        /// <summary>Called with the result of a sign-in and the samlp:Response it came from.</summary>
        public Action<CommandResult, XmlElement> AcsCommandResultCreated { get; set; } = (result, response) => { };

        public Action<CommandResult> MetadataCommandResultCreated { get; set; } = result => { };
    }

    public class KentorAuthServicesAuthenticationOptions
    {
        /// <param name="loadConfiguration">Whether to read the options from the application's configuration file, which this replacement has not.</param>
        public KentorAuthServicesAuthenticationOptions(bool loadConfiguration)
        {
            if (loadConfiguration)
            {
                throw new NotSupportedException("Options are not read from a configuration file here.");
            }
        }

        public string AuthenticationType { get; set; }

        public string Caption { get; set; }

        public AuthenticationMode AuthenticationMode { get; set; }

        public SPOptions SPOptions { get; set; }

        public KentorAuthServicesNotifications Notifications { get; set; } = new KentorAuthServicesNotifications();

        public IList<IdentityProvider> IdentityProviders { get; } = new List<IdentityProvider>();
    }

    public static class KentorAuthServicesAuthenticationExtensions
    {
        public static IAppBuilder UseKentorAuthServicesAuthentication(this IAppBuilder app, KentorAuthServicesAuthenticationOptions options)
            => app.Use(typeof(KentorAuthServicesAuthenticationMiddleware), options);
    }

    /// <summary>Answers the requests under the options' ModulePath and passes every other request on.</summary>
    internal sealed class KentorAuthServicesAuthenticationMiddleware : OwinMiddleware
    {
        private readonly KentorAuthServicesAuthenticationOptions options;

        public KentorAuthServicesAuthenticationMiddleware(OwinMiddleware next, KentorAuthServicesAuthenticationOptions options) : base(next)
        {
            this.options = options;
        }

        public override async Task Invoke(IOwinContext context)
        {
            string modulePath = options.SPOptions.ModulePath;
            string path = context.Request.Path;
            if (!path.Equals(modulePath, StringComparison.OrdinalIgnoreCase) && !path.StartsWith(modulePath + "/", StringComparison.OrdinalIgnoreCase))
            {
                await Next.Invoke(context);
                return;
            }
            string command = path.Substring(modulePath.Length).Trim('/');
            var spOptions = options.SPOptions;
            try
            {
                CommandResult result;
                if (command.Length == 0 && context.Request.Method == "GET")
                {
                    result = Metadata(context.Request);
                    options.Notifications.MetadataCommandResultCreated(result);
                }
                else if (command.Equals("SignIn", StringComparison.OrdinalIgnoreCase))
                {
                    result = SignIn(context);
                }
                else
                {
                    await Next.Invoke(context);
                    return;
                }
                spOptions.Logger.WriteVerbose("Answered " + context.Request.Method + " " + context.Request.Uri);
                if (result.Location != null)
                {
                    context.Response.StatusCode = 303;
                    context.Response.Headers["Location"] = result.Location;
                }
                else
                {
                    context.Response.ContentType = result.ContentType;
                    context.Response.Write(result.Content);
                }
            }
            catch (Exception ex)
            {
                spOptions.Logger.WriteError("Failed to answer " + context.Request.Method + " " + context.Request.Uri + ": " + ex.Message, ex);
                context.Response.StatusCode = 500;
            }
        }

        /// <summary>The URL of this SP's module: the public origin (by default the request's scheme, host and base path) and the ModulePath.</summary>
        private string ModuleUrl(OwinRequest request)
        {
            Uri publicOrigin = options.SPOptions.PublicOrigin ?? new Uri(request.Uri.GetLeftPart(UriPartial.Authority) + request.PathBase + "/");
            return publicOrigin.AbsoluteUri.TrimEnd('/') + options.SPOptions.ModulePath;
        }

        /// <summary>
        /// Sends the user to the IdP with an AuthnRequest over the HTTP-Redirect binding, signed as the
        /// options and the IdP want. The request's ID and return URL are kept in the cookie Kentor.{RelayState}.
        /// </summary>
        private CommandResult SignIn(IOwinContext context)
        {
            var spOptions = options.SPOptions;
            IdentityProvider idp = options.IdentityProviders.First();
            string destination = idp.SingleSignOnServiceUrl?.AbsoluteUri ?? throw new InvalidOperationException("The IdP has no Single Sign On Service URL.");
            string id = "id" + Guid.NewGuid().ToString("N");
            XNamespace samlp = Saml2Namespaces.Protocol, saml = Saml2Namespaces.Assertion;
            var authnRequest = new XElement(
                samlp + "AuthnRequest",
                new XAttribute(XNamespace.Xmlns + "samlp", samlp.NamespaceName),
                new XAttribute(XNamespace.Xmlns + "saml", saml.NamespaceName),
                new XAttribute("ID", id),
                new XAttribute("Version", "2.0"),
                new XAttribute("IssueInstant", XmlConvert.ToString(DateTime.UtcNow, XmlDateTimeSerializationMode.Utc)),
                new XAttribute("Destination", destination),
                new XAttribute("AssertionConsumerServiceURL", ModuleUrl(context.Request) + "/Acs"),
                new XAttribute("ProtocolBinding", Saml2Namespaces.PostBinding),
                new XElement(saml + "Issuer", spOptions.EntityId.Id));
            byte[] xml = Encoding.UTF8.GetBytes(authnRequest.ToString(SaveOptions.DisableFormatting));
            var deflated = new MemoryStream();
            using (var deflate = new DeflateStream(deflated, CompressionMode.Compress))
            {
                deflate.Write(xml, 0, xml.Length);
            }

            string relayState = Guid.NewGuid().ToString("N");
            string query = "SAMLRequest=" + Uri.EscapeDataString(Convert.ToBase64String(deflated.ToArray())) + "&RelayState=" + relayState;
            var behavior = spOptions.AuthenticateRequestSigningBehavior;
            if (behavior == SigningBehavior.Always || (behavior == SigningBehavior.IfIdpWantAuthnRequestsSigned && idp.WantAuthnRequestsSigned))
            {
                X509Certificate2 certificate = spOptions.ServiceCertificates.FirstOrDefault()
                    ?? throw new InvalidOperationException("The AuthnRequest must be signed, but the SP has no service certificate.");
                query += "&SigAlg=" + Uri.EscapeDataString(SignedXml.XmlDsigRSASHA256Url);
                byte[] signature = certificate.GetRSAPrivateKey().SignData(Encoding.ASCII.GetBytes(query), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                query += "&Signature=" + Uri.EscapeDataString(Convert.ToBase64String(signature));
            }

            context.Request.Query.TryGetValue("ReturnUrl", out string returnUrl);
            context.Response.Cookies.Append("Kentor." + relayState, id + "\n" + returnUrl, new CookieOptions { HttpOnly = true, Path = "/" });
            return new CommandResult { Location = destination + (destination.Contains("?") ? "&" : "?") + query };
        }

        /// <summary>The SP's SAML 2.0 metadata, which an administrator hands to the IdP.</summary>
        private CommandResult Metadata(OwinRequest request)
        {
            XNamespace md = MetadataLoader.Md, ds = MetadataLoader.Ds;
            var spOptions = options.SPOptions;
            var entity = new XElement(
                md + "EntityDescriptor",
                new XAttribute("entityID", spOptions.EntityId.Id),
                new XAttribute(XNamespace.Xmlns + "ds", ds.NamespaceName),
                new XElement(
                    md + "SPSSODescriptor",
                    new XAttribute("protocolSupportEnumeration", Saml2Namespaces.Protocol),
                    spOptions.AuthenticateRequestSigningBehavior == SigningBehavior.Always ? new XAttribute("AuthnRequestsSigned", "true") : null,
                    spOptions.ServiceCertificates.Select(certificate => new XElement(
                        md + "KeyDescriptor",
                        new XAttribute("use", "signing"),
                        new XElement(ds + "KeyInfo", new XElement(ds + "X509Data", new XElement(ds + "X509Certificate", Convert.ToBase64String(certificate.RawData)))))),
                    new XElement(
                        md + "AssertionConsumerService",
                        new XAttribute("Binding", Saml2Namespaces.PostBinding),
                        new XAttribute("Location", ModuleUrl(request) + "/Acs"),
                        new XAttribute("index", 0))),
                spOptions.Contacts.Select(contact => new XElement(
                    md + "ContactPerson",
                    new XAttribute("contactType", contact.Type.ToString().ToLowerInvariant()),
                    contact.EmailAddresses.Select(address => new XElement(md + "EmailAddress", address)))));
            return new CommandResult { Content = entity.ToString(), ContentType = "application/samlmetadata+xml" };
        }
    }

    internal static class Saml2Namespaces
    {
        public const string Protocol = "urn:oasis:names:tc:SAML:2.0:protocol";
        public const string Assertion = "urn:oasis:names:tc:SAML:2.0:assertion";
        public const string PostBinding = "urn:oasis:names:tc:SAML:2.0:bindings:HTTP-POST";
    }
}
