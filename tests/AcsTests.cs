/*
 * Tests the assertion consumer endpoint end to end over HTTP. SignedResponse builds and signs a
 * SAML Response the way the IdP would, PostResponse posts it as a form to a provider's Acs path,
 * and the asserts read the status code, the redirect, the identity the host recorded as signed in,
 * and the log. The SP-initiated test first runs SignInTests.SignIn to get the RelayState and the
 * request cookie, then sends both back with the response. A refused response must come back as
 * 500, with nothing signed in and an error logged.
 */
namespace Tests
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Http;
    using System.Security.Claims;
    using System.Security.Cryptography.X509Certificates;
    using System.Security.Cryptography.Xml;
    using System.Text;
    using System.Threading.Tasks;
    using System.Xml;
    using Dundas.BI.AccountServices.Extensibility;
    using Xunit;

    public class AcsTests
    {
        /// <summary>
        /// The IdP certificate's raw DER bytes in base64 with a "base64:" prefix, given as an
        /// idpSigningCertificate property value so the provider gets the key inline instead of from
        /// metadata.
        /// </summary>
        private static readonly string IdpCertificateProperty = "base64:" + Convert.ToBase64String(TestHost.IdpCertificate.RawData);

        [Fact]
        public async Task UnsolicitedResponseSignsTheUserIn()
        {
            using (var host = new TestHost().Serve(TestHost.Provider("corp", "idpSigningCertificate-IDP", IdpCertificateProperty)))
            {
                // No inResponseTo, RelayState or cookie is sent, so this response is unsolicited.
                var response = await PostResponse(host, "corp", SignedResponse(host.BaseUrl));

                Assert.Equal((HttpStatusCode)303, response.StatusCode);
                // With no RelayState the redirect goes to the application root "/AuthBridge/".
                // Compare the SP-initiated test, which returns to the ReturnUrl instead.
                Assert.Equal("/AuthBridge/", response.Headers.Location.OriginalString);
                Assert.Equal("alice@example.com", host.SignedIn.Name);
                Assert.Equal("corp", host.SignedIn.FindFirst(FederatedAuthenticationProtocol.ProviderIdClaimType).Value);
                // The NameIdentifier claim's issuer is the entity id that SignedResponse writes
                // into saml:Issuer.
                Assert.Equal("https://idp.example.com/", host.SignedIn.FindFirst(ClaimTypes.NameIdentifier).Issuer);
                // The saml:Attribute named "role" comes through as a claim of type "role".
                Assert.Equal("admin", host.SignedIn.FindFirst("role").Value);
            }
        }

        [Fact]
        public async Task SpInitiatedRoundTripReturnsToTheReturnUrl()
        {
            string metadataPath = Path.GetTempFileName();
            // The metadata has only a signing KeyDescriptor, and its entityID equals the Issuer
            // that SignedResponse writes.
            File.WriteAllText(metadataPath, "<EntityDescriptor entityID='https://idp.example.com/' xmlns='urn:oasis:names:tc:SAML:2.0:metadata'><IDPSSODescriptor>"
                + "<KeyDescriptor use='signing'><KeyInfo xmlns='http://www.w3.org/2000/09/xmldsig#'><X509Data><X509Certificate>"
                + Convert.ToBase64String(TestHost.IdpCertificate.RawData) + "</X509Certificate></X509Data></KeyInfo></KeyDescriptor></IDPSSODescriptor></EntityDescriptor>");
            using (var host = new TestHost().Serve(TestHost.Provider("corp", "idpMetadataLocation", metadataPath)))
            {
                var signIn = await SignInTests.SignIn(host, "corp");
                var query = SignInTests.Query(signIn);
                string cookie = signIn.Headers.GetValues("Set-Cookie").Single();
                // ResponseCookieCollection.Append percent-escapes the cookie value, so it is
                // unescaped first. The regex then takes the first "id" run of word characters that
                // follows an "=".
                string requestId = System.Text.RegularExpressions.Regex.Match(Uri.UnescapeDataString(cookie), "=(id\\w+)").Groups[1].Value;

                // cookie.Split(';')[0] keeps only "name=value" and drops the path and HttpOnly
                // attributes, as a browser would when sending the cookie back.
                var response = await PostResponse(host, "corp", SignedResponse(host.BaseUrl, inResponseTo: requestId), query["RelayState"], cookie.Split(';')[0]);

                Assert.Equal((HttpStatusCode)303, response.StatusCode);
                // This is the default ReturnUrl of SignInTests.SignIn, carried through the round
                // trip.
                Assert.Equal("/AuthBridge/Auth/ExternalAuth", response.Headers.Location.OriginalString);
                Assert.Equal("alice@example.com", host.SignedIn.Name);
            }
        }

        [Theory]
        [InlineData("signed with another key", "The signature of the Response is not valid")]
        [InlineData("altered after signing", "The signature of the Response is not valid")]
        [InlineData("for another audience", "not meant for an allowed audience")]
        [InlineData("signed with rsa-sha1", "is weaker than")]
        public async Task InvalidResponsesAreRefusedAndLogged(string fault, string logged)
        {
            using (var host = new TestHost().Serve(TestHost.Provider("corp", "idpSigningCertificate-IDP", IdpCertificateProperty)))
            {
                // Each fault changes one thing from a valid response. It is signed with the SP
                // certificate's key instead of the IdP's, or has its text changed after signing so
                // the digest no longer matches, or names an audience other than host.BaseUrl, or
                // is signed with RSA-SHA1 instead of RSA-SHA256.
                string samlResponse =
                    fault == "signed with another key" ? SignedResponse(host.BaseUrl, key: TestHost.SpCertificate)
                    : fault == "altered after signing" ? SignedResponse(host.BaseUrl, alter: xml => xml.Replace("alice@", "mallory@"))
                    : fault == "for another audience" ? SignedResponse("https://other.example.com/")
                    : SignedResponse(host.BaseUrl, signatureMethod: SignedXml.XmlDsigRSASHA1Url);

                var response = await PostResponse(host, "corp", samlResponse);

                // ServeAsync turns any exception escaping the pipeline into a bare 500, so a
                // refusal shows up only as this status code.
                Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
                Assert.Null(host.SignedIn);
                Assert.Contains(host.Log.Entries, entry => entry.StartsWith("Error:") && entry.Contains(logged));
            }
        }

        [Fact]
        public async Task ExternalAuthDropsExactlyTheKentorCookies()
        {
            using (var host = new TestHost().Serve(TestHost.Provider("corp")))
            {
                // kentor.b is lower-case and Other has no prefix, so only Kentor.a and Kentor.c
                // should be deleted. The match on the prefix is case-sensitive.
                var cleaned = await Get(host, "Auth/ExternalAuth", "Kentor.a=1; Other=2; kentor.b=3; Kentor.c=4");
                var untouched = await Get(host, "Auth/Other", "Kentor.a=1");

                // Each Set-Cookie header is cut after its first "=" and the names are sorted, so
                // the order the headers were written in does not matter.
                Assert.Equal(new[] { "Kentor.a=", "Kentor.c=" }, cleaned.Headers.GetValues("Set-Cookie").Select(cookie => cookie.Substring(0, cookie.IndexOf('=') + 1)).OrderBy(name => name));
                // ResponseCookieCollection.Delete writes an empty value with an expiry in 1970,
                // and that expiry is checked here.
                Assert.All(cleaned.Headers.GetValues("Set-Cookie"), cookie => Assert.Contains("expires=Thu, 01 Jan 1970", cookie));
                Assert.False(untouched.Headers.Contains("Set-Cookie"));
            }
        }

        private static Task<HttpResponseMessage> Get(TestHost host, string path, string cookies)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, host.BaseUrl + path);
            request.Headers.Add("Cookie", cookies);
            return host.Client.SendAsync(request);
        }

        /// <summary>
        /// Posts the fields form-urlencoded to "AuthServices-Saml2-{providerId}/Acs" below BaseUrl,
        /// the format that OwinRequest.ReadFormAsync parses. RelayState and Cookie are added only
        /// when given.
        /// </summary>
        private static Task<HttpResponseMessage> PostResponse(TestHost host, string providerId, string samlResponse, string relayState = null, string cookie = null)
        {
            var fields = new Dictionary<string, string> { ["SAMLResponse"] = samlResponse };
            if (relayState != null)
            {
                fields["RelayState"] = relayState;
            }
            var request = new HttpRequestMessage(HttpMethod.Post, host.BaseUrl + "AuthServices-Saml2-" + providerId + "/Acs") { Content = new FormUrlEncodedContent(fields) };
            if (cookie != null)
            {
                request.Headers.Add("Cookie", cookie);
            }
            return host.Client.SendAsync(request);
        }

        /// <summary>A samlp:Response for alice, with a role attribute, signed as the IdP signs it, then altered if asked, in base64.</summary>
        private static string SignedResponse(string audience, string inResponseTo = null, X509Certificate2 key = null, string signatureMethod = SignedXml.XmlDsigRSASHA256Url, Func<string, string> alter = null)
        {
            // IssueInstant is now, and Conditions run from one minute before to five minutes
            // after. The response is therefore valid when it is posted, whatever the small delay.
            string now = XmlConvert.ToString(DateTime.UtcNow, XmlDateTimeSerializationMode.Utc);
            // Keeping whitespace nodes means OuterXml serializes the same content that was signed,
            // so an unaltered response still verifies.
            var document = new XmlDocument { PreserveWhitespace = true };
            document.LoadXml("<samlp:Response xmlns:samlp='urn:oasis:names:tc:SAML:2.0:protocol' xmlns:saml='urn:oasis:names:tc:SAML:2.0:assertion'"
                + " ID='_response' Version='2.0' IssueInstant='" + now + "'" + (inResponseTo == null ? string.Empty : " InResponseTo='" + inResponseTo + "'") + ">"
                + "<saml:Issuer>https://idp.example.com/</saml:Issuer><samlp:Status><samlp:StatusCode Value='urn:oasis:names:tc:SAML:2.0:status:Success'/></samlp:Status>"
                + "<saml:Assertion ID='_assertion' Version='2.0' IssueInstant='" + now + "'><saml:Issuer>https://idp.example.com/</saml:Issuer>"
                + "<saml:Subject><saml:NameID>alice@example.com</saml:NameID></saml:Subject>"
                + "<saml:Conditions NotBefore='" + XmlConvert.ToString(DateTime.UtcNow.AddMinutes(-1), XmlDateTimeSerializationMode.Utc) + "' NotOnOrAfter='"
                + XmlConvert.ToString(DateTime.UtcNow.AddMinutes(5), XmlDateTimeSerializationMode.Utc) + "'><saml:AudienceRestriction><saml:Audience>" + audience + "</saml:Audience></saml:AudienceRestriction></saml:Conditions>"
                + "<saml:AttributeStatement><saml:Attribute Name='role'><saml:AttributeValue>admin</saml:AttributeValue></saml:Attribute></saml:AttributeStatement>"
                + "</saml:Assertion></samlp:Response>");
            var signedXml = new SignedXml(document) { SigningKey = (key ?? TestHost.IdpCertificate).GetRSAPrivateKey() };
            signedXml.SignedInfo.SignatureMethod = signatureMethod;
            signedXml.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigExcC14NTransformUrl;
            // The reference "#_response" covers the whole Response by its ID attribute. The digest
            // is always SHA-256, so the rsa-sha1 case differs only in the signature method.
            var reference = new Reference("#_response") { DigestMethod = SignedXml.XmlDsigSHA256Url };
            // The Signature is placed inside the Response it signs, so the enveloped transform
            // must leave it out of the digest. Otherwise the signature could never match.
            reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            reference.AddTransform(new XmlDsigExcC14NTransform());
            signedXml.AddReference(reference);
            signedXml.ComputeSignature();
            // Inserting after the first child puts ds:Signature directly after saml:Issuer, the
            // position the SAML schema requires in a Response.
            document.DocumentElement.InsertAfter(signedXml.GetXml(), document.DocumentElement.FirstChild);
            // The alteration runs on the serialized text after signing. For example, replacing
            // "alice@" changes the NameID and breaks the digest.
            string xml = (alter ?? (text => text))(document.OuterXml);
            // Base64 of the UTF-8 XML, without compression, as the HTTP-POST binding carries
            // SAMLResponse.
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(xml));
        }
    }
}
