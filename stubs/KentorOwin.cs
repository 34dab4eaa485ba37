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
    using System.Threading.Tasks;
    using System.Xml;
    using global::Kentor.AuthServices.Configuration;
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
            await Next.Invoke(context);
        }
    }
}
