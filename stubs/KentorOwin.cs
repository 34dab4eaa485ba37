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
    using System.Linq;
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
