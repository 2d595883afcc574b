/*
 * Stand-in for the Jotunn helper library: its id, the network compatibility attribute, and the
 * synchronization of admin-only settings, which here is handed the server's values directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { ClientMustHaveMod }

    public enum VersionStrictness { Minor }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion)
        {
            EnforceModOnClients = enforceModOnClients;
            EnforceSameVersion = enforceSameVersion;
        }

        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }
    }
}

namespace Jotunn.Extensions
{
    /// <summary>The namespace holds the library's extension methods; the mod names it but calls nothing in it.</summary>
    public static class Marker { }
}

namespace Jotunn.Managers
{
    public class ConfigurationSynchronizationEventArgs : EventArgs { }

    public static class SynchronizationManager
    {
        public static event EventHandler<ConfigurationSynchronizationEventArgs> OnConfigurationSynchronized;

        /// <summary>
        /// Takes the server's values, keyed "Section.Key", into the admin-only settings of a
        /// plugin's file, then reports that synchronization happened. Others keep their value.
        /// </summary>
        public static void Receive(ConfigFile config, IDictionary<string, string> values)
        {
            foreach (ConfigEntryBase entry in config)
                if (entry.Description.Tags.OfType<ConfigurationManagerAttributes>().Any(tag => tag.IsAdminOnly == true)
                    && values.TryGetValue(entry.Definition.ToString(), out string value))
                    entry.SetSerializedValue(value);

            OnConfigurationSynchronized?.Invoke(null, new ConfigurationSynchronizationEventArgs());
        }
    }
}
