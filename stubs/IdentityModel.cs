// Stand-ins for the few WIF types that Mono's System.IdentityModel lacks (System.IdentityModel.Metadata
// and IdentityConfiguration), with only the members that the plug-in and the Kentor replacement call.
// AudienceRestriction and AudienceUriMode are Mono's own.
namespace System.IdentityModel.Metadata
{
    using System.Collections.Generic;

    public class EntityId
    {
        public EntityId(string id)
        {
            Id = id;
        }

        public string Id { get; }
    }

    public enum ContactType
    {
        Unspecified,
        Technical,
    }

    public class ContactPerson
    {
        public ContactType Type { get; set; }

        public ICollection<string> EmailAddresses { get; } = new List<string>();
    }
}

namespace System.IdentityModel.Configuration
{
    using System.IdentityModel.Selectors;
    using System.IdentityModel.Tokens;

    public class IdentityConfiguration
    {
        /// <summary>By default no audience is checked.</summary>
        public AudienceRestriction AudienceRestriction { get; set; } = new AudienceRestriction(AudienceUriMode.Never);
    }
}
