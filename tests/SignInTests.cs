/*
 * Tests the SP-initiated sign-in redirect. By default the AuthnRequest is unsigned. With
 * requestSigningBehavior "Always" it is signed with the service certificate, the IdP metadata's
 * WantAuthnRequestsSigned sets the default, and signing without a certificate fails. SignIn and
 * Query are shared with AcsTests, which replays the RelayState and cookie they yield.
 */
namespace Tests
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;
    using System.Net;
    using System.Net.Http;
    using System.Security.Cryptography;
    using System.Security.Cryptography.X509Certificates;
    using System.Text;
    using System.Threading.Tasks;
    using System.Xml.Linq;
    using Xunit;

    public class SignInTests
    {
        private static readonly XNamespace Saml = "urn:oasis:names:tc:SAML:2.0:assertion";

        [Fact]
        public async Task SignInRedirectsToTheIdpWithAnUnsignedAuthnRequest()
        {
            using (var host = new TestHost().Serve(TestHost.Provider("corp")))
            {
                var response = await SignIn(host, "corp");

                Assert.Equal((HttpStatusCode)303, response.StatusCode);
                // The redirect goes to the configured SSO URL, with SAMLRequest as its first query
                // parameter.
                Assert.StartsWith("https://idp.example.com/sso?SAMLRequest=", response.Headers.Location.AbsoluteUri);
                var query = Query(response);
                Assert.False(query.ContainsKey("Signature"));
                var request = Inflate(query["SAMLRequest"]);
                // With no spEntityId, the request's Issuer is the host base URL.
                Assert.Equal(host.BaseUrl, request.Element(Saml + "Issuer").Value);
                Assert.Equal("https://idp.example.com/sso", (string)request.Attribute("Destination"));
                Assert.Equal(host.BaseUrl + "AuthServices-Saml2-corp/Acs", (string)request.Attribute("AssertionConsumerServiceURL"));
                // The response sets exactly one cookie, named "Kentor." followed by the
                // RelayState. AcsTests sends this cookie back together with that RelayState.
                Assert.StartsWith("Kentor." + query["RelayState"] + "=", response.Headers.GetValues("Set-Cookie").Single());
            }
        }

        [Fact]
        public async Task AlwaysSignsWithTheServiceCertificate()
        {
            using (var host = new TestHost().Serve(TestHost.Provider("corp", "requestSigningBehavior", "Always")))
            {
                string location = (await SignIn(host, "corp")).Headers.Location.AbsoluteUri;

                // The signed part is everything between "?" and "&Signature=", as sent and still
                // escaped. For "?SAMLRequest=a&RelayState=b&SigAlg=c&Signature=d" it is
                // "SAMLRequest=a&RelayState=b&SigAlg=c", the string the redirect binding signs.
                string signedPart = location.Substring(location.IndexOf('?') + 1, location.IndexOf("&Signature=") - location.IndexOf('?') - 1);
                // 11 is the length of "&Signature=", so the rest of the URL is the escaped base64
                // signature.
                byte[] signature = Convert.FromBase64String(Uri.UnescapeDataString(location.Substring(location.IndexOf("&Signature=") + 11)));
                // Verifies with the SP certificate's public key, using SHA-256 and PKCS#1 v1.5
                // padding, as rsa-sha256 specifies.
                Assert.True(TestHost.SpCertificate.GetRSAPublicKey().VerifyData(Encoding.ASCII.GetBytes(signedPart), signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
            }
        }

        [Fact]
        public async Task IdpMetadataWantingSignedRequestsDecidesTheDefault()
        {
            string metadataPath = Path.GetTempFileName();
            File.WriteAllText(metadataPath, @"<EntityDescriptor entityID='https://idp.example.com/' xmlns='urn:oasis:names:tc:SAML:2.0:metadata'>
  <IDPSSODescriptor WantAuthnRequestsSigned='true' protocolSupportEnumeration='urn:oasis:names:tc:SAML:2.0:protocol'>
    <SingleSignOnService Binding='urn:oasis:names:tc:SAML:2.0:bindings:HTTP-Redirect' Location='https://idp.example.com/metadata-sso'/>
  </IDPSSODescriptor>
</EntityDescriptor>");
            // "default" clears idpEntityId and the SSO URL, so both come from the metadata.
            // "never" keeps its configured SSO URL and overrides the signing default.
            using (var host = new TestHost().Serve(
                TestHost.Provider("default", "idpMetadataLocation", metadataPath, "idpEntityId", null, "idpSingleSignOnServiceUrl", null),
                TestHost.Provider("never", "idpMetadataLocation", metadataPath, "requestSigningBehavior", "Never")))
            {
                var signed = Query(await SignIn(host, "default"));
                var unsigned = await SignIn(host, "never");

                Assert.True(signed.ContainsKey("Signature"));
                // When signing follows the metadata, SigAlg is RSA-SHA256.
                Assert.Equal("http://www.w3.org/2001/04/xmldsig-more#rsa-sha256", signed["SigAlg"]);
                Assert.Equal("https://idp.example.com/metadata-sso", (string)Inflate(signed["SAMLRequest"]).Attribute("Destination"));
                Assert.False(Query(unsigned).ContainsKey("Signature"));
                // "never" still redirects to its configured SSO URL, not the metadata location.
                Assert.StartsWith("https://idp.example.com/sso?", unsigned.Headers.Location.AbsoluteUri);
            }
        }

        [Fact]
        public async Task SigningWithoutAServiceCertificateIsLoggedAndRefused()
        {
            using (var host = new TestHost())
            {
                // The service certificate is removed before Serve, so Configure sees no
                // certificate while signing is "Always".
                host.ApplicationInfo.SigningCertificate = null;
                host.Serve(TestHost.Provider("corp", "requestSigningBehavior", "Always"));

                // The failure reaches the client as the host's bare 500, and the reason appears
                // only in the log.
                Assert.Equal(HttpStatusCode.InternalServerError, (await SignIn(host, "corp")).StatusCode);
                Assert.Contains(host.Log.Entries, entry => entry.StartsWith("Error:") && entry.Contains("no service certificate"));
            }
        }

        /// <summary>
        /// The ReturnUrl is escaped into the query. Its default, "/AuthBridge/Auth/ExternalAuth",
        /// is where AcsTests expects the round trip to end.
        /// </summary>
        internal static Task<HttpResponseMessage> SignIn(TestHost host, string providerId, string returnUrl = "/AuthBridge/Auth/ExternalAuth")
            => host.Client.GetAsync(host.BaseUrl + "AuthServices-Saml2-" + providerId + "/SignIn?ReturnUrl=" + Uri.EscapeDataString(returnUrl));

        /// <summary>
        /// Each pair is split on "=" and only the value is unescaped, so an "=" inside a value must
        /// arrive percent-encoded. A repeated key would make ToDictionary throw.
        /// </summary>
        internal static Dictionary<string, string> Query(HttpResponseMessage response)
            => response.Headers.Location.Query.TrimStart('?').Split('&').Select(pair => pair.Split('='))
                .ToDictionary(pair => pair[0], pair => Uri.UnescapeDataString(pair[1]));

        /// <summary>
        /// The redirect binding sends SAMLRequest as raw DEFLATE data in base64, without a zlib
        /// header, which is what DeflateStream reads. Query has already unescaped the value.
        /// </summary>
        private static XElement Inflate(string samlRequest)
        {
            using (var inflate = new DeflateStream(new MemoryStream(Convert.FromBase64String(samlRequest)), CompressionMode.Decompress))
            {
                return XElement.Load(inflate);
            }
        }
    }
}
