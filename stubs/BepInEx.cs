// Stand-in for the BepInEx mod loader's plugin API: the plugin base class, its attributes and a
// working settings file, with only the members that the plugins and the host program call.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;

namespace BepInEx
{
    public class BaseUnityPlugin : MonoBehaviour
    {
        // The plugin's settings are the file BepInEx/config/<GUID>.cfg under the working folder.
        protected BaseUnityPlugin()
        {
            Config = new ConfigFile(Path.Combine("BepInEx", "config", GetType().GetCustomAttribute<BepInPlugin>().GUID + ".cfg"));
        }

        public ConfigFile Config { get; }
    }

    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }

        public string Name { get; }

        public string Version { get; }
    }

    public class BepInDependency : Attribute
    {
        public enum DependencyFlags
        {
            HardDependency = 1
        }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags)
        {
        }
    }
}

namespace BepInEx.Configuration
{
    // A settings file of "[Section]" lines, each followed by its "Key = value" lines; a line
    // that starts with "#" is a comment.
    public class ConfigFile
    {
        private readonly string path;
        private readonly List<string> lines;

        public ConfigFile(string path)
        {
            this.path = path;
            lines = File.Exists(path) ? File.ReadAllLines(path).ToList() : new List<string>();
        }

        // A value that the file holds is read from it; a missing one is written to it with its
        // default and its description. Lines that nothing binds stay as they are.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            int start = lines.FindIndex(line => line.Trim() == "[" + section + "]");
            if (start < 0)
            {
                lines.Add("[" + section + "]");
                start = lines.Count - 1;
            }
            int end = lines.FindIndex(start + 1, line => line.TrimStart().StartsWith("["));
            end = end < 0 ? lines.Count : end;
            foreach (string line in lines.Skip(start + 1).Take(end - start - 1).Where(line => !line.TrimStart().StartsWith("#")))
            {
                string[] pair = line.Split(new[] { '=' }, 2);
                if (pair.Length == 2 && pair[0].Trim() == key)
                {
                    return new ConfigEntry<T>((T)Convert.ChangeType(pair[1].Trim(), typeof(T), CultureInfo.InvariantCulture));
                }
            }
            string value = Convert.ToString(defaultValue, CultureInfo.InvariantCulture);
            lines.InsertRange(end, new[] { "## " + description, key + " = " + (defaultValue is bool ? value.ToLowerInvariant() : value), "" });
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, lines);
            return new ConfigEntry<T>(defaultValue);
        }
    }

    public class ConfigEntry<T>
    {
        internal ConfigEntry(T value)
        {
            Value = value;
        }

        public T Value { get; }
    }
}
