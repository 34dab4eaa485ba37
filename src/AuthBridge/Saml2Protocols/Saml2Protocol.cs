namespace Dundas.BI.AuthBridge.Saml2Protocols
{
    using global::Kentor.AuthServices;
    using global::Kentor.AuthServices.Configuration;
    using global::Kentor.AuthServices.Metadata;
    using global::Kentor.AuthServices.Owin;
    using global::Kentor.AuthServices.WebSso;
    using Dundas.BI.AccountServices.Extensibility;
    using Microsoft.Owin;
    using Microsoft.Owin.Security;
    using Dundas.BI.Extensibility;
    using Owin;
    using System;
    using System.IdentityModel.Metadata;
    using System.IdentityModel.Selectors;
    using System.IdentityModel.Tokens;
    using System.Linq;
    using System.Security.Claims;
    using System.Security.Cryptography.X509Certificates;
    using System.Threading.Tasks;
    using Dundas.BI;

    /// <summary>
    /// Represents a protocol for Kentor's <see href="https://github.com/KentorIT/authservices/">AuthServices</see> package. 
    /// </summary>
    public class Saml2Protocol : FederatedAuthenticationProtocol
    {
        /// <summary>
        /// The key for a property storing the IdP metadata location.
        /// </summary>
        private const string Property_idpMetadataLocation = "idpMetadataLocation";

        /// <summary>
        /// The key for a property storing the IdP's entity ID.
        /// </summary>
        private const string Property_idpEntityId = "idpEntityId";

        /// <summary>
        /// The key for a property storing the IdP's Single Sign On Service URL.
        /// </summary>
        private const string Property_idpSingleSignOnServiceUrl = "idpSingleSignOnServiceUrl";

        /// <summary>
        /// The key for a property storing the IdP's signing certificates as a collection of certificate URLs.
        /// </summary>
        /// <remarks>
        /// See https://github.com/KentorIT/authservices/wiki/MetadataConfigurationChange for more information.
        /// </remarks>
        private const string Property_idpSigningCertificate = "idpSigningCertificate";

        /// <summary>
        /// The key for a property storing the SP's entity ID.
        /// </summary>
        private const string Property_spEntityId = "spEntityId";

        /// <summary>
        /// The key for a property storing the SP's audience URI.
        /// </summary>
        /// <remarks>
        /// https://github.com/KentorIT/authservices/issues/118 suggests that this should always be set to [my] Entity ID.
        /// </remarks>
        private const string Property_audienceUri = "audienceUri";

        /// <summary>
        /// The key for a property storing the public origin of this web application, if reverse proxies are set up.
        /// </summary>
        private const string Property_publicOrigin = "publicOrigin";

        /// <summary>
        /// The key for a property specifying the minimum signature algorithm for incoming messages.
        /// </summary>
        private const string Property_minIncomingSigningAlgorithm = "minIncomingSigningAlgorithm";

        /// <summary>
        /// The key for a property specifying the signing behavior of SAML requests.
        /// </summary>
        private const string Property_requestSigningBehavior = "requestSigningBehavior";

        /// <inheritdoc/>
        public override Guid ComponentId { get => new Guid("b5611c46-2ed1-4c95-a02e-2460d3d15609"); }

        /// <inheritdoc/>
        public override string Id => "SAML2";

        /// <inheritdoc/>
        public override void Configure(object appObject, FederatedAuthenticationProvider provider)
        {
            // Checked before any property is read, because every later step dereferences provider.
            Param.RequireNotNull(provider, nameof(provider));
            // The host must pass an IAppBuilder. Any other object throws InvalidCastException
            // here.
            var app = (IAppBuilder)appObject;

            // Each of these is null when the property is absent.
            var idpMetadataLocation = provider.Properties.ValueOrDefault(Property_idpMetadataLocation);
            var idpEntityId = provider.Properties.ValueOrDefault(Property_idpEntityId);
            var idpSingleSignOnServiceUrl = provider.Properties.ValueOrDefault(Property_idpSingleSignOnServiceUrl);

            // Built first because the identity provider below needs these options, and the
            // metadata loader needs their compatibility flags.
            SPOptions options = CreateSPOptions(provider);
            KentorAuthServicesAuthenticationOptions kentorOptions = new KentorAuthServicesAuthenticationOptions(false)
            {
                AuthenticationType = provider.Id,
                Caption = provider.Id + " Authenticator (" + provider.ProtocolId + ")",
                AuthenticationMode = AuthenticationMode.Passive,
                SPOptions = options,

                // Used to have information about accounts and their IdPs
                Notifications = new KentorAuthServicesNotifications
                {
                    AcsCommandResultCreated = (commandResult, response) =>
                    {
                        // The claim is added only when the sign-in produced a ClaimsIdentity. A
                        // null result or principal is skipped silently.
                        if (commandResult?.Principal?.Identity is ClaimsIdentity claimsIdentity)
                        {
                            SetProviderIdClaim(claimsIdentity, provider.Id);
                        }
                    },
                    MetadataCommandResultCreated = commandResult =>
                    {
                        // Overrides the content type of the published service metadata on every
                        // metadata request.
                        commandResult.ContentType = "text/xml";
                    }
                }
            };

            EntityId entityId = null;
            // An empty entity ID is treated like a missing one.
            if(!String.IsNullOrEmpty(idpEntityId))
            {
                entityId = new EntityId(idpEntityId);
            }

            Uri ssoUrl = null;
            if(!String.IsNullOrEmpty(idpSingleSignOnServiceUrl))
            {
                // Must be an absolute URI, or the constructor throws UriFormatException during
                // configuration.
                ssoUrl = new Uri(idpSingleSignOnServiceUrl);
            }

            ExtendedEntityDescriptor entityDescriptor = null;
            // Only null means there is no metadata. An empty location string is handed to the
            // loader.
            if(idpMetadataLocation == null)
            {
                if(string.IsNullOrEmpty(idpEntityId))
                {
                    // Without metadata, both entity ID and sign-on URL must come from properties,
                    // or the provider cannot be addressed.
                    throw new InvalidOperationException("Identity provider's entity ID must be specified if there is no metadata location.");
                }
                if (ssoUrl == null)
                {
                    throw new InvalidOperationException("Identity provider's Single Sign On Service URL must be specified if there is no metadata location.");
                }
            }
            else
            {
                // Metadata is fetched while configuring, so a location that cannot be read stops
                // configuration with the loader's exception.
                entityDescriptor = MetadataLoader.LoadIdp(
                        idpMetadataLocation,
                        options.Compatibility.UnpackEntitiesDescriptorInIdentityProviderMetadata);
                // A configured entity ID takes precedence over the one in the metadata.
                entityId = entityId ?? entityDescriptor.EntityId;
            }
            // Unsolicited responses are accepted, so sign-ins started at the identity provider are
            // allowed. Requests go out over the redirect binding.
            IdentityProvider idp = new IdentityProvider(entityId, options)
            {
                AllowUnsolicitedAuthnResponse = true,
                Binding = Saml2BindingType.HttpRedirect,
            };

            if(entityDescriptor != null)
            {
                // Read before the URL override below, so a configured sign-on URL replaces the one
                // from the metadata and not the other way round.
                idp.ReadMetadata(entityDescriptor);
            }
            if(ssoUrl != null)
            {
                idp.SingleSignOnServiceUrl = ssoUrl;
            }

            // Only keys with a dash suffix count, compared case-insensitively. A bare
            // "idpSigningCertificate" key is ignored. Each matching key adds one certificate.
            foreach (var pair in provider.Properties.Where(kvp => kvp.Key.StartsWith(Property_idpSigningCertificate + "-", StringComparison.OrdinalIgnoreCase)))
            {
                // Like "idpSigningCertificate-OKTA", for example.
                string key = pair.Key;

                string valueAsString = pair.Value;
                // The value must be an absolute URI, because the scheme selects how the
                // certificate is read.
                if (!Uri.TryCreate(valueAsString, UriKind.Absolute, out Uri valueAsUri))
                {
                    throw new ArgumentException($"Invalid certificate URI for '{key}'", key);
                }

                X509Certificate2 certificate;
                switch (valueAsUri.Scheme)
                {
                    case "base64":
                        // For the base64 scheme, the path portion is the certificate bytes in
                        // base64. Malformed text throws FormatException.
                        certificate = new X509Certificate2(Convert.FromBase64String(valueAsUri.LocalPath));
                        break;

                    case "file":
                        certificate = new X509Certificate2(valueAsUri.LocalPath);
                        break;

                    default:
                        throw new NotSupportedException($"Invalid certificate string for '{key}'");
                }

                // Added alongside any keys read from metadata, so certificates from both sources
                // are accepted.
                idp.SigningKeys.AddConfiguredKey(certificate);
            }

            kentorOptions.IdentityProviders.Add(idp);

            app.UseKentorAuthServicesAuthentication(kentorOptions);

            // Registered after the SAML middleware. OWIN runs middleware in registration order, so
            // this cleanup sees only requests the SAML middleware passes on.
            app.Use<KentorCookieCleanupMiddleware>();
        }

        /// <summary>
        /// Wraps an instance of <see cref="ILogger"/> in an implementation of <see cref="ILoggerAdapter"/>.
        /// </summary>
        private class LoggerAdapter : ILoggerAdapter
        {
            private readonly ILogger _logger;

            /// <summary>
            /// Initializes a new <see cref="LoggerAdapter"/> using the specified logger.
            /// </summary>
            /// <param name="logger">The logger.</param>
            internal LoggerAdapter(ILogger logger)
            {
                _logger = logger;
            }

            /// <inheritdoc/>
            public void WriteError(string message, Exception ex)
            {
                if (ex == null)
                {
                    // With no exception there is nothing to attach, so a plain error entry with
                    // event id 0 is written.
                    _logger.LogError(null, 0, message);
                }
                else
                {
                    _logger.LogException(null, ex, message);
                }
            }

            /// <inheritdoc/>
            public void WriteInformation(string message)
            {
                _logger.LogInformation(null, 0, message);
            }

            /// <inheritdoc/>
            public void WriteVerbose(string message)
            {
                _logger.LogVerbose(null, 0, message);
            }
        }

        // According to https://github.com/KentorIT/authservices/wiki/SameSiteCookiesAndChrome, the AuthServices package sets some cookies
        // that don't accept particular SameSite configurations. There's a way to override the Microsoft.Owin.CookieOptions by implementing
        // the override INotifyCookieOptions interface, but the do-it-yourself solution here is easier to roll out right away.
        private class KentorCookieCleanupMiddleware : OwinMiddleware
        {
            public KentorCookieCleanupMiddleware(OwinMiddleware next) : base(next)  {}

            /// <summary>
            /// Removes "Kentor." cookies on the external sign-in path before the rest of the
            /// pipeline runs. All other requests pass through untouched.
            /// </summary>
            public override async Task Invoke(IOwinContext context)
            {
                // The relevant cookies are set by this specific call.
                if (context.Request.Uri.AbsolutePath.EndsWith("/AuthBridge/Auth/ExternalAuth", StringComparison.Ordinal))
                {
                    // Enumerates the request's cookies. Deleting them on the response leaves this
                    // collection unchanged, so the loop is unaffected.
                    var keys = context.Request.Cookies.Select(kvp => kvp.Key);
                    foreach (string key in keys)
                    {
                        // The prefix match is ordinal, so the case must match exactly.
                        if (key.StartsWith("Kentor.", StringComparison.Ordinal))
                        {
                            // Deletion adds an expiring Set-Cookie header to the response. The
                            // browser drops the cookie only if the path and domain match the ones
                            // it was set with.
                            context.Response.Cookies.Delete(key, new CookieOptions { HttpOnly = true });
                        }
                    }
                }

                // Always called, so the cleanup never ends the request by itself.
                await this.Next.Invoke(context);
            }
        }

        /// <summary>
        /// Generates a SP Options object based on configuration settings.
        /// </summary>
        /// <param name="providerInfo">Provider information from the extension service.</param>
        /// <returns>An SP Options object based on the given parameters.</returns>
        private SPOptions CreateSPOptions(FederatedAuthenticationProvider providerInfo)
        {
            // Requires a running engine. The bridge URI is the fallback for both the entity ID and
            // the public origin.
            var publicUri = Engine.Current.GetService<IFederatedAuthenticationService>().AuthenticationBridgeUri;
            // For example, with no spEntityId set, the entity ID becomes the bridge URI's
            // AbsoluteUri.
            var entityIdValue = providerInfo.Properties.ValueOrDefault(Property_spEntityId) ?? publicUri.AbsoluteUri;

            // ModulePath differs per provider, so several SAML providers can share one application
            // without path clashes.
            var options = new SPOptions()
            {
                EntityId = new EntityId(entityIdValue),
                ModulePath = GetMetadataPath(providerInfo),

                Logger = new LoggerAdapter(Engine.Current.GetService<ILoggingService>().GetLoggerForExtension(PackageId)),
            };

            var minimumIncomingSigningAlgorithm = providerInfo.Properties.ValueOrDefault(Property_minIncomingSigningAlgorithm);
            if (minimumIncomingSigningAlgorithm != null)
            {
                // Passed through as given. An unknown algorithm name is left for the library to
                // reject.
                options.MinIncomingSigningAlgorithm = minimumIncomingSigningAlgorithm;
            }

            var publicOriginValue = providerInfo.Properties.ValueOrDefault(Property_publicOrigin);
            // There are three cases. Absent uses the bridge URI. An empty string leaves the
            // library default. Any other value must parse as a Uri.
            if (publicOriginValue == null)
            {
                options.PublicOrigin = publicUri;
            }
            else if (publicOriginValue != String.Empty)
            {
                options.PublicOrigin = new Uri(publicOriginValue);
            }

            // Defaults to the entity ID only when the key is absent. A present but empty value
            // turns the audience restriction off.
            var audienceUriValue = providerInfo.Properties.ValueOrDefault(Property_audienceUri, entityIdValue);
            if (!string.IsNullOrEmpty(audienceUriValue))
            {
                // Always mode rejects tokens whose audience is not in the allowed list.
                var audienceRestriction = new AudienceRestriction(AudienceUriMode.Always);
                audienceRestriction.AllowedAudienceUris.Add(new Uri(audienceUriValue));
                options.SystemIdentityModelIdentityConfiguration.AudienceRestriction = audienceRestriction;
            }

            var serviceCertificate = Engine.Current.GetService<IApplicationInfoService>().GetApplicationInfo().SigningCertificate;
            // Without an application signing certificate, no service certificate is added.
            if (serviceCertificate != null)
            {
                options.ServiceCertificates.Add(serviceCertificate);
            }

            string requestSigningBehaviorValue = providerInfo.Properties.ValueOrDefault(Property_requestSigningBehavior);
            if (requestSigningBehaviorValue != null)
            {
                // Parsing is case-sensitive and also accepts numeric strings.
                if (Enum.TryParse(requestSigningBehaviorValue, out SigningBehavior requestSigningBehavior))
                {
                    options.AuthenticateRequestSigningBehavior = requestSigningBehavior;
                }
                else
                {
                    // An unparsable value stops configuration instead of silently falling back to
                    // the library default.
                    throw new ValidationException("Invalid value for requestSigningBehavior: " + requestSigningBehaviorValue);
                }
            }

            var maintainerEmailAddress = Engine.Current.GetService<IApplicationInfoService>().GetApplicationInfo().MaintainerEmailAddress;
            // A technical contact is published in the metadata only when an address is configured.
            if (maintainerEmailAddress != null)
            {
                var contactPerson = new ContactPerson() { Type = ContactType.Technical };
                contactPerson.EmailAddresses.Add(maintainerEmailAddress);
                options.Contacts.Add(contactPerson);
            }            

            return options;
        }

        /// <inheritdoc/>
        public override string GetMetadataPath(FederatedAuthenticationProvider provider)
        {
            Param.RequireNotNull(provider, nameof(provider));
            // For example, provider Id "corp" gives "/AuthServices-Saml2-corp".
            return "/AuthServices-Saml2-" + provider.Id;
        }
    }
}
