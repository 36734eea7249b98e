/*
 * Stand-in for the integration platform's Realisable.Utils and Realisable.Utils.DTO: only the
 * members the connector calls. The platform itself is the host program that loads the connector
 * and cannot be had here.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Realisable.Utils
{
    public static class ConfigurationUtil
    {
        /// <summary>
        /// Settings come from the running program's appSettings.
        /// </summary>
        public static bool HasConfigSetting(string name)
        {
            return ConfigurationManager.AppSettings[name] != null;
        }

        public static string ConfigurationSetting(string name)
        {
            return ConfigurationManager.AppSettings[name];
        }
    }

    public static class ConvertExtensions
    {
        /// <summary>
        /// An enum is parsed by name or number; any other type goes through Convert.ChangeType.
        /// </summary>
        public static T ConvertTo<T>(this string value)
        {
            if (typeof(T).IsEnum)
            {
                return (T)Enum.Parse(typeof(T), value, true);
            }
            return (T)Convert.ChangeType(value, typeof(T));
        }
    }

    public static class Encryption
    {
        /// <summary>
        /// The stand-in holds connection strings as given, so there is nothing to decrypt.
        /// </summary>
        public static string DecryptString(string value, string key)
        {
            return value;
        }
    }

    public static class ConnectionStringParser
    {
        /// <summary>
        /// Splits "Key=Value;Key=Value" into its pairs; a pair without '=' is an error.
        /// </summary>
        public static Dictionary<string, string> ParseStringIntoTokens(string value)
        {
            var tokens = new Dictionary<string, string>();
            foreach (var pair in value.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int index = pair.IndexOf('=');
                if (index < 0)
                {
                    throw new FormatException(String.Format("'{0}' is not a Key=Value pair.", pair));
                }
                tokens[pair.Substring(0, index).Trim()] = pair.Substring(index + 1).Trim();
            }
            return tokens;
        }
    }

    public static class ResourceHelper
    {
        /// <summary>
        /// The manifest resource of the assembly whose name ends with the given name.
        /// </summary>
        public static Stream GetEmbeddedResource(string name, Assembly assembly)
        {
            string resourceName = assembly.GetManifestResourceNames().First(resource => resource.EndsWith(name));
            return assembly.GetManifestResourceStream(resourceName);
        }
    }
}

namespace Realisable.Utils.DTO
{
    public class SystemConnectorDTO
    {
        public int SystemId { get; set; }
        public string ConnectionString { get; set; }
        public string Company { get; set; }
    }
}
