// Stand-in for the BI server's extension SDK: the engine, its services and the extension base
// types, with only the members that the plug-in and the example host call. A plain stand-in that
// lets the plug-in run outside the server; the server itself is not rebuilt here.
namespace Dundas.BI
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Security.Cryptography.X509Certificates;

    public interface IEngine
    {
        CultureInfo Culture { get; }

        object GetService(Type serviceType);

        T GetService<T>() where T : class;
    }

    /// <summary>Thrown by <see cref="Engine.Current"/> while no engine runs.</summary>
    public class NoEngineException : InvalidOperationException
    {
        public NoEngineException() : base("No engine is running.") { }
    }

    /// <summary>The running engine: a set of services, started by the host.</summary>
    public sealed class Engine : IEngine, IDisposable
    {
        private static Engine current;
        private readonly IDictionary<Type, object> services;

        private Engine(IDictionary<Type, object> services)
        {
            this.services = services;
        }

        public static IEngine Current => current ?? throw new NoEngineException();

        public static Guid ModuleId { get; } = new Guid("0a3c3f4e-5b7d-4c69-9d52-8f1e2b6a7c10");

        public CultureInfo Culture => CultureInfo.CurrentCulture;

        /// <summary>Starts an engine that serves these services until it is disposed.</summary>
        public static Engine Start(IDictionary<Type, object> services) => current = new Engine(services);

        public object GetService(Type serviceType) => services.TryGetValue(serviceType, out object service) ? service : null;

        public T GetService<T>() where T : class => GetService(typeof(T)) as T;

        public void Dispose()
        {
            if (current == this)
            {
                current = null;
            }
        }
    }

    public interface ILocalizationService
    {
        ICollection<Guid> KnownModuleIds { get; }

        string GetString(Guid moduleId, string key, params object[] formatArgs);
    }

    public interface ILoggingService
    {
        ILogger GetLoggerForExtension(Guid extensionId);
    }

    public interface ILogger
    {
        void LogError(string source, int eventId, string message);

        void LogException(string source, Exception exception, string message);

        void LogInformation(string source, int eventId, string message);

        void LogVerbose(string source, int eventId, string message);
    }

    /// <summary>Writes each entry to the console and keeps the entries.</summary>
    public sealed class ConsoleLoggingService : ILoggingService, ILogger
    {
        public List<string> Entries { get; } = new List<string>();

        public ILogger GetLoggerForExtension(Guid extensionId) => this;

        public void LogError(string source, int eventId, string message) => Write("Error", message);

        public void LogException(string source, Exception exception, string message) => Write("Error", message + ": " + exception);

        public void LogInformation(string source, int eventId, string message) => Write("Information", message);

        public void LogVerbose(string source, int eventId, string message) => Write("Verbose", message);

        private void Write(string level, string message)
        {
            string entry = level + ": " + message;
            lock (Entries)
            {
                Entries.Add(entry);
                Console.WriteLine(entry);
            }
        }
    }

    public interface IApplicationInfoService
    {
        ApplicationInfo GetApplicationInfo();
    }

    /// <summary>The application's settings; as a service it answers with itself.</summary>
    public sealed class ApplicationInfo : IApplicationInfoService
    {
        public X509Certificate2 SigningCertificate { get; set; }

        public string MaintainerEmailAddress { get; set; }

        public ApplicationInfo GetApplicationInfo() => this;
    }

    public class ValidationException : Exception
    {
        public ValidationException(string message) : base(message) { }
    }
}

namespace Dundas.BI.Extensibility
{
    using System;

    public abstract class ExtensionPackageInfo
    {
        public abstract Guid Id { get; }

        public abstract string Name { get; }

        public abstract string DisplayName { get; }

        public abstract string Author { get; }

        public abstract string Copyright { get; }

        public abstract Version Version { get; }

        /// <summary>Called by the host once the package is loaded.</summary>
        public virtual void OnLoaded() { }
    }
}

namespace Dundas.BI.AccountServices.Extensibility
{
    using System;
    using System.Collections.Generic;
    using System.Security.Claims;

    public interface IFederatedAuthenticationService
    {
        Uri AuthenticationBridgeUri { get; }
    }

    public sealed class FederatedAuthenticationService : IFederatedAuthenticationService
    {
        public Uri AuthenticationBridgeUri { get; set; }
    }

    public sealed class FederatedAuthenticationProvider
    {
        public string Id { get; set; }

        public string ProtocolId { get; set; }

        public IReadOnlyDictionary<string, string> Properties { get; set; }
    }

    public abstract class FederatedAuthenticationProtocol
    {
        /// <summary>The type of the claim that names the provider a user signed in with.</summary>
        public const string ProviderIdClaimType = "urn:authbridge:providerId";

        public abstract Guid ComponentId { get; }

        public abstract string Id { get; }

        /// <summary>The Id of the package that holds this component; set by the host.</summary>
        public Guid PackageId { get; set; }

        public abstract void Configure(object appObject, FederatedAuthenticationProvider provider);

        public abstract string GetMetadataPath(FederatedAuthenticationProvider provider);

        protected void SetProviderIdClaim(ClaimsIdentity identity, string providerId)
        {
            identity.AddClaim(new Claim(ProviderIdClaimType, providerId));
        }
    }
}
