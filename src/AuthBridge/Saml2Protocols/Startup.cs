/*
 * Enables SHA-256 XML signatures globally in Kentor AuthServices when the package loads, unless
 * the registry reports .NET Framework 4.6.2 or later.
 */
namespace Dundas.BI.AuthBridge.Saml2Protocols
{
    using Microsoft.Win32;

    internal static class Startup
    {
        public static void OnLoaded()
        {
            if (!IsDotNet462OrLaterInstalled()) // There's confusion between 4.6.1 and 4.6.2 here, but let's just try 462.
            {
                Kentor.AuthServices.Configuration.Options.GlobalEnableSha256XmlSignatures();
            }
        }

        private static bool IsDotNet462OrLaterInstalled()
        {
            // Reads the 32-bit HKLM view; a missing key or a missing Release value counts as not
            // installed.
            using (RegistryKey hklmView = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
            using (RegistryKey ndpSubKey = hklmView.OpenSubKey("SOFTWARE\\Microsoft\\NET Framework Setup\\NDP\\v4\\Full\\"))
            {
                // A Release value of 394801 returns false, so the global switch is applied.
                if (ndpSubKey != null && ndpSubKey.GetValue("Release") != null) return (int)ndpSubKey.GetValue("Release") >= 394802; // 4.6.2
                else return false;
            }
        }
    }
}
