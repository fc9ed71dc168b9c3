/*
 * Holds two fixed lists of type names in "Namespace.Type, Assembly" form. Each array is static
 * readonly, which fixes the reference but still lets an element be replaced.
 */
namespace AlreTro
{
    /// <summary>
    /// Sealed, with only static fields, although an instance can still be constructed.
    /// </summary>
    public sealed class WebRequestDependencies
    {
        /// <summary>
        /// Lists the HTTP, file and FTP request creator types from System.
        /// </summary>
        public static readonly string[] UnityProfile = new string[]
        {
           "System.Net.HttpRequestCreator, System",
            "System.Net.FileWebRequestCreator, System",
            "System.Net.FtpRequestCreator, System",
    };
        /// <summary>
        /// Begins with the same three creators, then adds the URI converter,
        /// System.Net.Configuration section, element and handler types, and ComponentModel
        /// converters. The last entry is the only one that names System.Configuration instead of
        /// System as its assembly.
        /// </summary>
        public static readonly string[] Net20Profile = new string[]
        {
            "System.Net.HttpRequestCreator, System",
            "System.Net.FileWebRequestCreator, System",
            "System.Net.FtpRequestCreator, System",
            "System.UriTypeConverter, System",
            "System.Net.Configuration.DefaultProxySection, System",
            "System.Net.Configuration.BypassElementCollection, System",
            "System.Net.Configuration.ProxyElement, System",
            "System.Net.Configuration.ModuleElement, System",
            "System.Net.Configuration.NetSectionGroup, System",
            "System.Net.Configuration.SettingsSection, System",
            "System.Net.Configuration.Ipv6Element, System",
            "System.Net.Configuration.NetConfigurationHandler, System",
            "System.Net.Configuration.WebRequestModuleHandler, System",
            "System.Net.Configuration.WebRequestModulesSection, System",
            "System.Net.Configuration.WebRequestModuleElementCollection, System",
            "System.Net.Configuration.WebRequestModuleElement, System",
            "System.Net.Configuration.HttpWebRequestElement, System",
            "System.Net.Configuration.PerformanceCountersElement, System",
            "System.Net.Configuration.ServicePointManagerElement, System",
            "System.Net.Configuration.SocketElement, System",
            "System.Net.Configuration.WebProxyScriptElement, System",
            "System.Net.Configuration.ConnectionManagementSection, System",
            "System.Net.Configuration.ConnectionManagementElementCollection, System",
            "System.ComponentModel.CollectionConverter, System",
            "System.ComponentModel.StringConverter, System",
            "System.ComponentModel.BooleanConverter, System",
            "System.ComponentModel.Int32Converter, System",
            "System.ComponentModel.TimeSpanConverter, System",
            "System.ComponentModel.EnumConverter, System",
            "System.Configuration.ExeConfigurationHost, System.Configuration"
        };
    }
}
