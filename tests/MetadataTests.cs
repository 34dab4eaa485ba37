/*
 * Checks that two configured providers each serve their own SAML metadata. "corp" sets spEntityId
 * and publicOrigin explicitly, while "other" keeps the defaults, and each document is fetched from
 * that provider's own path.
 */
namespace Tests
{
    using System;
    using System.Linq;
    using System.Net;
    using System.Threading.Tasks;
    using System.Xml.Linq;
    using Xunit;

    public class MetadataTests
    {
        private static readonly XNamespace Md = "urn:oasis:names:tc:SAML:2.0:metadata";

        [Fact]
        public async Task EachProviderPublishesItsMetadataAtItsOwnPath()
        {
            using (var host = new TestHost())
            {
                host.Serve(
                    TestHost.Provider("corp", "spEntityId", "https://sp.example.com/corp", "publicOrigin", "https://public.example.com/AuthBridge/"),
                    TestHost.Provider("other"));

                var response = await host.Client.GetAsync(host.BaseUrl + "AuthServices-Saml2-corp");
                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                // The metadata is served with media type text/xml.
                Assert.Equal("text/xml", response.Content.Headers.ContentType.MediaType);
                var metadata = XElement.Parse(await response.Content.ReadAsStringAsync());
                Assert.Equal("https://sp.example.com/corp", (string)metadata.Attribute("entityID"));
                var acs = metadata.Descendants(Md + "AssertionConsumerService").Single();
                Assert.Equal("https://public.example.com/AuthBridge/AuthServices-Saml2-corp/Acs", (string)acs.Attribute("Location"));
                Assert.Equal("admin@example.com", metadata.Element(Md + "ContactPerson").Element(Md + "EmailAddress").Value);
                // The one X509Certificate in the metadata must be the SP certificate, byte for
                // byte in base64.
                Assert.Equal(Convert.ToBase64String(TestHost.SpCertificate.RawData), metadata.Descendants().Single(e => e.Name.LocalName == "X509Certificate").Value);

                var other = XElement.Parse(await host.Client.GetStringAsync(host.BaseUrl + "AuthServices-Saml2-other"));
                // Without spEntityId, the entity id falls back to the host's base URL.
                Assert.Equal(host.BaseUrl, (string)other.Attribute("entityID"));
            }
        }
    }
}
