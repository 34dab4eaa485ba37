// Small working replacement for Kentor AuthServices, which no registry here serves: own code,
// written from the plug-in's calls. This file: the SP options, the IdP and its metadata.
namespace Kentor.AuthServices
{
    using System;
    using System.Collections.Generic;
    using System.IdentityModel.Metadata;
    using System.Linq;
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
        /// <param name="spOptions">The options of the service provider that trusts this IdP.</param>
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
            SigningKeys.Loaded = metadata.SigningKeys;
        }
    }

    /// <summary>The IdP's signing keys: those configured, beside those read from its metadata.</summary>
    public class SigningKeyCollection
    {
        private readonly List<X509Certificate2> configured = new List<X509Certificate2>();

        internal IList<X509Certificate2> Loaded { get; set; } = new X509Certificate2[0];

        internal IEnumerable<X509Certificate2> All => configured.Concat(Loaded);

        public void AddConfiguredKey(X509Certificate2 certificate) => configured.Add(certificate);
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
        /// <summary>The XML signature algorithms known here, weakest first.</summary>
        internal static readonly string[] SigningAlgorithms =
        {
            SignedXml.XmlDsigRSASHA1Url,
            SignedXml.XmlDsigRSASHA256Url,
            SignedXml.XmlDsigRSASHA384Url,
            SignedXml.XmlDsigRSASHA512Url,
        };

        private string minIncomingSigningAlgorithm = SignedXml.XmlDsigRSASHA256Url;

        public EntityId EntityId { get; set; }

        /// <summary>The path below the application's base path where this SP answers, such as "/AuthServices".</summary>
        public string ModulePath { get; set; }

        public ILoggerAdapter Logger { get; set; }

        public string MinIncomingSigningAlgorithm
        {
            get => minIncomingSigningAlgorithm;
            set => minIncomingSigningAlgorithm = Array.IndexOf(SigningAlgorithms, value) >= 0 ? value
                : throw new ArgumentException("Unknown signing algorithm: " + value, nameof(MinIncomingSigningAlgorithm));
        }

        /// <summary>The URL that the application is reached at; when null, the request's scheme, host and base path.</summary>
        public Uri PublicOrigin { get; set; }

        public IdentityConfiguration SystemIdentityModelIdentityConfiguration { get; } = new IdentityConfiguration();

        public ICollection<X509Certificate2> ServiceCertificates { get; } = new List<X509Certificate2>();

        public SigningBehavior AuthenticateRequestSigningBehavior { get; set; }

        public ICollection<ContactPerson> Contacts { get; } = new List<ContactPerson>();

        public Compatibility Compatibility { get; } = new Compatibility();
    }

    public class Compatibility
    {
        /// <summary>Whether IdP metadata may be an EntitiesDescriptor that holds a single entity.</summary>
        public bool UnpackEntitiesDescriptorInIdentityProviderMetadata { get; set; }
    }

    public static class Options
    {
        /// <summary>Makes RSA-SHA256 XML signatures available to SignedXml for the whole process.</summary>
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
            }

            public override AsymmetricSignatureDeformatter CreateDeformatter(AsymmetricAlgorithm key)
            {
                var deformatter = new RSAPKCS1SignatureDeformatter(key);
                deformatter.SetHashAlgorithm("SHA256");
                return deformatter;
            }

            public override AsymmetricSignatureFormatter CreateFormatter(AsymmetricAlgorithm key)
            {
                var formatter = new RSAPKCS1SignatureFormatter(key);
                formatter.SetHashAlgorithm("SHA256");
                return formatter;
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

        /// <summary>Reads an IdP's metadata from a file path or an http(s) URL.</summary>
        public static ExtendedEntityDescriptor LoadIdp(string metadataLocation, bool unpackEntitiesDescriptor)
        {
            XElement root = XDocument.Load(metadataLocation).Root;
            if (root.Name == Md + "EntitiesDescriptor")
            {
                var entities = root.Elements(Md + "EntityDescriptor").ToList();
                if (!unpackEntitiesDescriptor || entities.Count != 1)
                {
                    throw new InvalidOperationException("The metadata at " + metadataLocation + " is an EntitiesDescriptor; it is read only when"
                        + " UnpackEntitiesDescriptorInIdentityProviderMetadata is set and it holds exactly one EntityDescriptor.");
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
            XElement idp = entity.Element(MetadataLoader.Md + "IDPSSODescriptor")
                ?? throw new InvalidOperationException("The metadata of " + (string)entity.Attribute("entityID") + " holds no IDPSSODescriptor.");
            EntityId = new EntityId((string)entity.Attribute("entityID"));
            WantAuthnRequestsSigned = (bool?)idp.Attribute("WantAuthnRequestsSigned") ?? false;
            SingleSignOnServiceUrl = idp.Elements(MetadataLoader.Md + "SingleSignOnService")
                .Where(service => (string)service.Attribute("Binding") == "urn:oasis:names:tc:SAML:2.0:bindings:HTTP-Redirect")
                .Select(service => new Uri((string)service.Attribute("Location"))).FirstOrDefault();
            SigningKeys = idp.Elements(MetadataLoader.Md + "KeyDescriptor")
                .Where(key => (string)key.Attribute("use") != "encryption")
                .SelectMany(key => key.Descendants(MetadataLoader.Ds + "X509Certificate"))
                .Select(certificate => new X509Certificate2(Convert.FromBase64String(certificate.Value))).ToList();
        }

        public EntityId EntityId { get; }

        internal Uri SingleSignOnServiceUrl { get; }

        internal bool WantAuthnRequestsSigned { get; }

        internal IList<X509Certificate2> SigningKeys { get; }
    }
}
