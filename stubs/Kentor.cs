// Small working replacement for Kentor AuthServices, which no registry here serves: own code, written
// from the plug-in's calls.
namespace Kentor.AuthServices
{
    using System;
    using System.Collections.Generic;
    using System.IdentityModel.Metadata;
    using System.Security.Cryptography.X509Certificates;
    using global::Kentor.AuthServices.Configuration;
    using global::Kentor.AuthServices.Metadata;
    using global::Kentor.AuthServices.WebSso;

    public interface ILoggerAdapter
    {
        void WriteError(string message, Exception ex);

        void WriteInformation(string message);

        void WriteVerbose(string message);
    }

    public class IdentityProvider
    {
        /// <summary>
        /// The SPOptions argument is ignored in this stub, while the Kentor AuthServices class
        /// keeps it for its own use.
        /// </summary>
        public IdentityProvider(EntityId entityId, SPOptions spOptions)
        {
            EntityId = entityId;
        }

        public EntityId EntityId { get; }

        public bool AllowUnsolicitedAuthnResponse { get; set; }

        public Saml2BindingType Binding { get; set; }

        public Uri SingleSignOnServiceUrl { get; set; }

        public bool WantAuthnRequestsSigned { get; set; }

        public SigningKeyCollection SigningKeys { get; } = new SigningKeyCollection();

        public void ReadMetadata(ExtendedEntityDescriptor metadata)
        {
            SingleSignOnServiceUrl = metadata.SingleSignOnServiceUrl;
            WantAuthnRequestsSigned = metadata.WantAuthnRequestsSigned;
            SigningKeys.AddRange(metadata.SigningKeys);
        }
    }

    public class SigningKeyCollection : List<X509Certificate2>
    {
        public void AddConfiguredKey(X509Certificate2 certificate) => Add(certificate);
    }
}

namespace Kentor.AuthServices.Configuration
{
    using System;
    using System.Collections.Generic;
    using System.IdentityModel.Configuration;
    using System.IdentityModel.Metadata;
    using System.Security.Cryptography;
    using System.Security.Cryptography.X509Certificates;
    using System.Security.Cryptography.Xml;

    public enum SigningBehavior
    {
        IfIdpWantAuthnRequestsSigned = 0,
        Always = 1,
        Never = 3,
    }

    public class SPOptions
    {
        // Weakest first.
        internal static readonly string[] SigningAlgorithms = { SignedXml.XmlDsigRSASHA1Url, SignedXml.XmlDsigRSASHA256Url, SignedXml.XmlDsigRSASHA384Url, SignedXml.XmlDsigRSASHA512Url };

        private string minIncomingSigningAlgorithm = SignedXml.XmlDsigRSASHA256Url;

        public EntityId EntityId { get; set; }

        public string ModulePath { get; set; }

        public ILoggerAdapter Logger { get; set; }

        public string MinIncomingSigningAlgorithm
        {
            get => minIncomingSigningAlgorithm;
            set => minIncomingSigningAlgorithm = Array.IndexOf(SigningAlgorithms, value) >= 0 ? value
                : throw new ArgumentException("Unknown signing algorithm: " + value, nameof(MinIncomingSigningAlgorithm));
        }

        public Uri PublicOrigin { get; set; }

        public IdentityConfiguration SystemIdentityModelIdentityConfiguration { get; } = new IdentityConfiguration();

        public ICollection<X509Certificate2> ServiceCertificates { get; } = new List<X509Certificate2>();

        public SigningBehavior AuthenticateRequestSigningBehavior { get; set; }

        public ICollection<ContactPerson> Contacts { get; } = new List<ContactPerson>();

        public Compatibility Compatibility { get; } = new Compatibility();
    }

    public class Compatibility
    {
        public bool UnpackEntitiesDescriptorInIdentityProviderMetadata { get; set; }
    }

    public static class Options
    {
        public static void GlobalEnableSha256XmlSignatures()
        {
            CryptoConfig.AddAlgorithm(typeof(RsaSha256SignatureDescription), SignedXml.XmlDsigRSASHA256Url);
        }

        public sealed class RsaSha256SignatureDescription : SignatureDescription
        {
            public RsaSha256SignatureDescription()
            {
                KeyAlgorithm = typeof(RSACryptoServiceProvider).FullName;
                DigestAlgorithm = typeof(SHA256Managed).FullName;
                FormatterAlgorithm = typeof(RSAPKCS1SignatureFormatter).FullName;
                DeformatterAlgorithm = typeof(RSAPKCS1SignatureDeformatter).FullName;
            }
        }
    }
}

namespace Kentor.AuthServices.Metadata
{
    using System;
    using System.Collections.Generic;
    using System.IdentityModel.Metadata;
    using System.Linq;
    using System.Security.Cryptography.X509Certificates;
    using System.Xml.Linq;

    public static class MetadataLoader
    {
        internal static readonly XNamespace Md = "urn:oasis:names:tc:SAML:2.0:metadata";
        internal static readonly XNamespace Ds = "http://www.w3.org/2000/09/xmldsig#";

        public static ExtendedEntityDescriptor LoadIdp(string metadataLocation, bool unpackEntitiesDescriptor)
        {
            XElement root = XDocument.Load(metadataLocation).Root;
            if (root.Name == Md + "EntitiesDescriptor")
            {
                var entities = root.Elements(Md + "EntityDescriptor").ToList();
                if (!unpackEntitiesDescriptor || entities.Count != 1)
                {
                    throw new InvalidOperationException("An EntitiesDescriptor is read only when unpacking is on and it holds one entity.");
                }
                root = entities[0];
            }
            return new ExtendedEntityDescriptor(root);
        }
    }

    public class ExtendedEntityDescriptor
    {
        internal ExtendedEntityDescriptor(XElement entity)
        {
            XElement idp = entity.Element(MetadataLoader.Md + "IDPSSODescriptor") ?? throw new InvalidOperationException("The metadata holds no IDPSSODescriptor.");
            EntityId = new EntityId((string)entity.Attribute("entityID"));
            WantAuthnRequestsSigned = (bool?)idp.Attribute("WantAuthnRequestsSigned") ?? false;
            SingleSignOnServiceUrl = idp.Elements(MetadataLoader.Md + "SingleSignOnService")
                .Where(service => (string)service.Attribute("Binding") == "urn:oasis:names:tc:SAML:2.0:bindings:HTTP-Redirect")
                .Select(service => new Uri((string)service.Attribute("Location"))).FirstOrDefault();
            SigningKeys = idp.Elements(MetadataLoader.Md + "KeyDescriptor").Where(key => (string)key.Attribute("use") != "encryption")
                .SelectMany(key => key.Descendants(MetadataLoader.Ds + "X509Certificate")).Select(key => new X509Certificate2(Convert.FromBase64String(key.Value))).ToList();
        }

        public EntityId EntityId { get; }

        internal Uri SingleSignOnServiceUrl { get; }

        internal bool WantAuthnRequestsSigned { get; }

        internal IList<X509Certificate2> SigningKeys { get; }
    }
}

namespace Kentor.AuthServices.WebSso
{
    using System.Security.Claims;

    public enum Saml2BindingType
    {
        HttpRedirect,
    }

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
    using System.IdentityModel.Selectors;
    using System.Linq;
    using System.Security.Claims;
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
        public Action<CommandResult, XmlElement> AcsCommandResultCreated { get; set; }

        public Action<CommandResult> MetadataCommandResultCreated { get; set; }
    }

    public class KentorAuthServicesAuthenticationOptions
    {
        /// <summary>
        /// The loadConfiguration argument is ignored here, so SPOptions stays null until it is set.
        /// In Kentor AuthServices, true reads the SP options and identity providers from the
        /// application's configuration file.
        /// </summary>
        public KentorAuthServicesAuthenticationOptions(bool loadConfiguration)
        {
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

    // Answers the requests under the options' ModulePath and passes every other request on.
    internal sealed class KentorAuthServicesAuthenticationMiddleware : OwinMiddleware
    {
        private const string Protocol = "urn:oasis:names:tc:SAML:2.0:protocol";
        private const string Assertion = "urn:oasis:names:tc:SAML:2.0:assertion";
        private const string PostBinding = "urn:oasis:names:tc:SAML:2.0:bindings:HTTP-POST";

        private readonly KentorAuthServicesAuthenticationOptions options;

        public KentorAuthServicesAuthenticationMiddleware(OwinMiddleware next, KentorAuthServicesAuthenticationOptions options) : base(next)
        {
            this.options = options;
        }

        public override async Task Invoke(IOwinContext context)
        {
            OwinRequest request = context.Request;
            string modulePath = options.SPOptions.ModulePath;
            string command = request.Path.Equals(modulePath, StringComparison.OrdinalIgnoreCase) ? string.Empty
                : request.Path.StartsWith(modulePath + "/", StringComparison.OrdinalIgnoreCase) ? request.Path.Substring(modulePath.Length + 1) : null;
            Func<Task<CommandResult>> handler = command == string.Empty && request.Method == "GET" ? () => Task.FromResult(Metadata(request))
                : "SignIn".Equals(command, StringComparison.OrdinalIgnoreCase) ? () => Task.FromResult(SignIn(context))
                : "Acs".Equals(command, StringComparison.OrdinalIgnoreCase) && request.Method == "POST" ? () => Acs(context)
                : (Func<Task<CommandResult>>)null;
            if (handler == null)
            {
                await Next.Invoke(context);
                return;
            }
            try
            {
                CommandResult result = await handler();
                options.SPOptions.Logger.WriteVerbose("Answered " + request.Method + " " + request.Uri);
                if (result.Location != null)
                {
                    context.Response.StatusCode = 303;
                    context.Response.Headers["Location"] = result.Location;
                }
                context.Response.ContentType = result.ContentType;
                context.Response.Write(result.Content);
            }
            catch (Exception ex)
            {
                options.SPOptions.Logger.WriteError("Failed to answer " + request.Method + " " + request.Uri, ex);
                context.Response.StatusCode = 500;
            }
        }

        private string ModuleUrl(OwinRequest request)
            => (options.SPOptions.PublicOrigin?.AbsoluteUri ?? request.Uri.GetLeftPart(UriPartial.Authority) + request.PathBase).TrimEnd('/') + options.SPOptions.ModulePath;

        private CommandResult SignIn(IOwinContext context)
        {
            var spOptions = options.SPOptions;
            // This stub always sends sign-in to the first identity provider. Kentor AuthServices
            // lets the request choose one by entity id with an "idp" query parameter.
            IdentityProvider idp = options.IdentityProviders.First();
            string destination = idp.SingleSignOnServiceUrl.AbsoluteUri;
            string id = "id" + Guid.NewGuid().ToString("N");
            XNamespace samlp = Protocol, saml = Assertion;
            var authnRequest = new XElement(
                samlp + "AuthnRequest",
                new XAttribute(XNamespace.Xmlns + "samlp", Protocol),
                new XAttribute(XNamespace.Xmlns + "saml", Assertion),
                new XAttribute("ID", id),
                new XAttribute("Version", "2.0"),
                new XAttribute("IssueInstant", XmlConvert.ToString(DateTime.UtcNow, XmlDateTimeSerializationMode.Utc)),
                new XAttribute("Destination", destination),
                new XAttribute("AssertionConsumerServiceURL", ModuleUrl(context.Request) + "/Acs"),
                new XAttribute("ProtocolBinding", PostBinding),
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
                X509Certificate2 certificate = spOptions.ServiceCertificates.FirstOrDefault();
                Require(certificate != null, "The AuthnRequest must be signed, but the SP has no service certificate.");
                query += "&SigAlg=" + Uri.EscapeDataString(SignedXml.XmlDsigRSASHA256Url);
                byte[] signature = certificate.GetRSAPrivateKey().SignData(Encoding.ASCII.GetBytes(query), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                query += "&Signature=" + Uri.EscapeDataString(Convert.ToBase64String(signature));
            }

            context.Request.Query.TryGetValue("ReturnUrl", out string returnUrl);
            context.Response.Cookies.Append("Kentor." + relayState, id + "\n" + returnUrl, new CookieOptions { HttpOnly = true });
            return new CommandResult { Location = destination + (destination.Contains("?") ? "&" : "?") + query };
        }

        private async Task<CommandResult> Acs(IOwinContext context)
        {
            IdentityProvider idp = options.IdentityProviders.First();
            string issuer = idp.EntityId.Id;
            var form = await context.Request.ReadFormAsync();
            var document = new XmlDocument { PreserveWhitespace = true };
            document.LoadXml(Encoding.UTF8.GetString(Convert.FromBase64String(form["SAMLResponse"])));
            var ns = new XmlNamespaceManager(document.NameTable);
            ns.AddNamespace("samlp", Protocol);
            ns.AddNamespace("saml", Assertion);
            ns.AddNamespace("ds", SignedXml.XmlDsigNamespaceUrl);
            string Text(XmlNode node, string xpath) => node.SelectSingleNode(xpath, ns)?.InnerText;

            XmlElement response = document.DocumentElement;
            string status = Text(response, "samlp:Status/samlp:StatusCode/@Value");
            Require(status == "urn:oasis:names:tc:SAML:2.0:status:Success", "The IdP answered " + status + ".");
            // Only a plain saml:Assertion is read here. Kentor AuthServices also decrypts an
            // EncryptedAssertion with the service certificates.
            var assertion = (XmlElement)response.SelectSingleNode("saml:Assertion", ns);
            Require(assertion != null, "The response holds no assertion.");
            Require(IsValidlySigned(response, idp, ns) || IsValidlySigned(assertion, idp, ns), "Neither the response nor the assertion is signed.");
            Require(Text(assertion, "saml:Issuer") == issuer && (Text(response, "saml:Issuer") ?? issuer) == issuer, "The response was not issued by " + issuer + ".");

            // Each time that is given holds, with five minutes' skew.
            string notBefore = Text(assertion, "saml:Conditions/@NotBefore"), notOnOrAfter = Text(assertion, "saml:Conditions/@NotOnOrAfter");
            DateTime Skewed(string time, int minutes) => XmlConvert.ToDateTime(time, XmlDateTimeSerializationMode.Utc).AddMinutes(minutes);
            Require((notBefore == null || Skewed(notBefore, -5) <= DateTime.UtcNow) && (notOnOrAfter == null || DateTime.UtcNow < Skewed(notOnOrAfter, 5)), "The assertion is not valid now.");
            var audienceRestriction = options.SPOptions.SystemIdentityModelIdentityConfiguration.AudienceRestriction;
            Require(
                audienceRestriction.AudienceMode != AudienceUriMode.Always || assertion.SelectNodes("saml:Conditions/saml:AudienceRestriction/saml:Audience", ns).Cast<XmlNode>()
                    .Any(audience => audienceRestriction.AllowedAudienceUris.Contains(new Uri(audience.InnerText.Trim(), UriKind.RelativeOrAbsolute))),
                "The assertion is not meant for an allowed audience.");

            string inResponseTo = response.GetAttribute("InResponseTo");
            string returnUrl = null;
            if (form.TryGetValue("RelayState", out string relayState) && context.Request.Cookies.TryGetValue("Kentor." + relayState, out string stored))
            {
                string[] request = stored.Split('\n');
                Require(request[0] == inResponseTo, "The response does not answer the request " + request[0] + ".");
                returnUrl = request[1];
            }
            else
            {
                Require(inResponseTo.Length == 0, "The response answers an unknown request.");
                Require(idp.AllowUnsolicitedAuthnResponse, "Unsolicited responses are not accepted.");
            }

            var identity = new ClaimsIdentity(options.AuthenticationType, ClaimTypes.NameIdentifier, ClaimTypes.Role);
            string nameId = Text(assertion, "saml:Subject/saml:NameID");
            if (nameId != null)
            {
                identity.AddClaim(new Claim(ClaimTypes.NameIdentifier, nameId, ClaimValueTypes.String, issuer));
            }
            foreach (XmlNode value in assertion.SelectNodes("saml:AttributeStatement/saml:Attribute/saml:AttributeValue", ns))
            {
                identity.AddClaim(new Claim(((XmlElement)value.ParentNode).GetAttribute("Name"), value.InnerText, ClaimValueTypes.String, issuer));
            }
            var result = new CommandResult { Principal = new ClaimsPrincipal(identity), Location = string.IsNullOrEmpty(returnUrl) ? context.Request.PathBase + "/" : returnUrl };
            options.Notifications.AcsCommandResultCreated?.Invoke(result, response);
            context.Authentication.SignIn((ClaimsIdentity)result.Principal.Identity);
            options.SPOptions.Logger.WriteInformation("Signed in " + nameId + " from " + issuer + ".");
            return result;
        }

        // False when unsigned; true when validly signed by the IdP; else it throws.
        private bool IsValidlySigned(XmlElement element, IdentityProvider idp, XmlNamespaceManager ns)
        {
            var signature = (XmlElement)element.SelectSingleNode("ds:Signature", ns);
            if (signature == null)
            {
                return false;
            }
            string id = element.GetAttribute("ID");
            var signedXml = new SignedXml(element);
            signedXml.LoadXml(signature);
            var references = signedXml.SignedInfo.References;
            Require(
                references.Count == 1 && ((Reference)references[0]).Uri == "#" + id && element.OwnerDocument.SelectNodes("//*[@ID='" + id + "']").Count == 1,
                "The signature does not reference the " + element.LocalName + " alone.");
            string minimum = options.SPOptions.MinIncomingSigningAlgorithm, method = signedXml.SignatureMethod;
            Require(Array.IndexOf(SPOptions.SigningAlgorithms, method) >= Array.IndexOf(SPOptions.SigningAlgorithms, minimum), method + " is weaker than " + minimum + ".");
            Require(idp.SigningKeys.Any(key => signedXml.CheckSignature(key.PublicKey.Key)), "The signature of the " + element.LocalName + " is not valid for any IdP key.");
            return true;
        }

        private static void Require(bool condition, string message)
        {
            if (!condition)
            {
                throw new InvalidOperationException(message);
            }
        }

        private CommandResult Metadata(OwinRequest request)
        {
            XNamespace md = MetadataLoader.Md, ds = MetadataLoader.Ds;
            var spOptions = options.SPOptions;
            var keys = spOptions.ServiceCertificates.Select(certificate => new XElement(md + "KeyDescriptor", new XAttribute("use", "signing"), new XElement(
                ds + "KeyInfo", new XElement(ds + "X509Data", new XElement(ds + "X509Certificate", Convert.ToBase64String(certificate.RawData))))));
            var contacts = spOptions.Contacts.Select(contact => new XElement(md + "ContactPerson", new XAttribute("contactType", contact.Type.ToString().ToLowerInvariant()),
                contact.EmailAddresses.Select(address => new XElement(md + "EmailAddress", address))));
            var entity = new XElement(
                md + "EntityDescriptor",
                new XAttribute("entityID", spOptions.EntityId.Id),
                new XAttribute(XNamespace.Xmlns + "ds", ds.NamespaceName),
                new XElement(
                    md + "SPSSODescriptor",
                    new XAttribute("protocolSupportEnumeration", Protocol),
                    spOptions.AuthenticateRequestSigningBehavior == SigningBehavior.Always ? new XAttribute("AuthnRequestsSigned", "true") : null,
                    keys,
                    new XElement(md + "AssertionConsumerService", new XAttribute("Binding", PostBinding), new XAttribute("Location", ModuleUrl(request) + "/Acs"), new XAttribute("index", 0))),
                contacts);
            var result = new CommandResult { Content = entity.ToString(), ContentType = "application/samlmetadata+xml" };
            options.Notifications.MetadataCommandResultCreated?.Invoke(result);
            return result;
        }
    }
}
