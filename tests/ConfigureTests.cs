/*
 * Tests loading the plug-in package and configuring Saml2Protocol: the package's identity and its
 * SHA-256 signature registration, the metadata path, passing unknown paths to the 404 at the end
 * of the pipeline, and the exceptions Configure throws for a null provider or bad properties. Test
 * parallelization is turned off for the whole assembly, so no two tests in any of these classes
 * run at once.
 */
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    using System;
    using System.Net;
    using System.Security.Cryptography;
    using System.Security.Cryptography.Xml;
    using System.Threading.Tasks;
    using Dundas.BI;
    using Dundas.BI.AuthBridge.Saml2Protocols;
    using Xunit;

    public class ConfigureTests
    {
        [Fact]
        public void PackageLoadsAndEnablesSha256Signatures()
        {
            var package = new Saml2AuthBridgeProtocolsPackage();
            package.OnLoaded();

            Assert.Equal(new Guid("4433b82e-5dd5-4e1d-bd97-db86050f776f"), package.Id);
            Assert.Equal("SAML2 AuthBridge Protocols", package.DisplayName);
            Assert.NotNull(package.Version);
            // After OnLoaded, CryptoConfig must map the RSA-SHA256 signature URL to a
            // SignatureDescription. This is the check that loading registered it.
            Assert.IsAssignableFrom<SignatureDescription>(CryptoConfig.CreateFromName(SignedXml.XmlDsigRSASHA256Url));
        }

        [Fact]
        public async Task ConfiguredProviderServesAndPassesOtherPathsOn()
        {
            using (var host = new TestHost())
            {
                var provider = TestHost.Provider("corp");
                host.Serve(provider);

                // The metadata path is "/AuthServices-Saml2-" followed by the provider id.
                Assert.Equal("/AuthServices-Saml2-corp", new Saml2Protocol().GetMetadataPath(provider));
                var response = await host.Client.GetAsync(host.BaseUrl + "Other");
                // "Other" is not under the provider's path, so the request runs through to
                // NotFoundMiddleware and gets its 404.
                Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
            }
        }

        [Fact]
        public void NullProviderIsRefusedWithParamText()
        {
            var exception = Assert.Throws<ArgumentNullException>(() => new Saml2Protocol().Configure(null, null));

            // Both ParamName and the start of the message are checked, not only the exception
            // type.
            Assert.Equal("provider", exception.ParamName);
            Assert.StartsWith("The value must not be null.", exception.Message);
        }

        /// <summary>
        /// Each row changes one property of the "corp" provider and names the exception type
        /// Configure must throw for it.
        /// </summary>
        [Theory]
        [InlineData(typeof(InvalidOperationException), "idpEntityId", null)]
        [InlineData(typeof(InvalidOperationException), "idpSingleSignOnServiceUrl", null)]
        [InlineData(typeof(ArgumentException), "idpSigningCertificate-A", "not a uri")]
        [InlineData(typeof(NotSupportedException), "idpSigningCertificate-A", "http://example.com/idp.cer")]
        [InlineData(typeof(ValidationException), "requestSigningBehavior", "always")]
        [InlineData(typeof(ArgumentException), "minIncomingSigningAlgorithm", "http://www.w3.org/2000/09/xmldsig#dsa-sha1")]
        public void InvalidPropertiesAreRefused(Type exceptionType, string key, string value)
        {
            using (new TestHost())
            {
                var exception = Record.Exception(() => new Saml2Protocol().Configure(null, TestHost.Provider("corp", key, value)));

                // Assert.IsType demands the exact type, so a derived exception, such as
                // ArgumentNullException where ArgumentException is expected, fails the row.
                Assert.IsType(exceptionType, exception);
            }
        }
    }
}
