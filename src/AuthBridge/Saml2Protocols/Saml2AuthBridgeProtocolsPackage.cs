namespace Dundas.BI.AuthBridge.Saml2Protocols
{
    using System;

    /// <summary>
    /// Represents the extension package.
    /// </summary>
    public sealed class Saml2AuthBridgeProtocolsPackage : Dundas.BI.Extensibility.ExtensionPackageInfo
    {
        /// <inheritdoc/>
        public override Guid Id { get => new Guid("4433b82e-5dd5-4e1d-bd97-db86050f776f"); }

        /// <inheritdoc/>
        public override string Name { get => "Saml2AuthBridgeProtocols"; }

        /// <inheritdoc/>
        public override string DisplayName { get => "SAML2 AuthBridge Protocols"; }

        /// <inheritdoc/>
        public override string Author { get => "Dundas Data Visualization Inc."; }

        /// <inheritdoc/>
        public override string Copyright { get => "Copyright (c) Dundas Data Visualization Inc."; }

        /// <inheritdoc/>
        public override void OnLoaded()
        {
            base.OnLoaded();
            // Depending on the .NET Framework release found in the registry, this may turn on
            // SHA-256 XML signatures for the whole process.
            Startup.OnLoaded();
        }

        /// <inheritdoc/>
        public override Version Version { get; } = new Version(System.Diagnostics.FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location).FileVersion);
    }
}
