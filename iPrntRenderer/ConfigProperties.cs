/*
 * Holds the renderer's configuration in one shared instance. load parses a key=value file into a
 * fresh dictionary and swaps it in whole, and getPropertyValue reads from the current set, giving
 * null for a missing key.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace iPrntRenderer
{
    /// <summary>
    /// The renderer's configuration: a text file of key=value lines; blank lines and lines starting with # are skipped.
    /// </summary>
    public sealed class ConfigProperties
    {
        private static readonly ConfigProperties _instance = new ConfigProperties();
        private static IRendererLog log = RendererLogManager.GetLogger(typeof(ConfigProperties));
        private Dictionary<string, string> properties = new Dictionary<string, string>();

        private ConfigProperties()
        {
        }

        public static ConfigProperties Instance
        {
            get
            {
                return _instance;
            }
        }

        public void load(string file)
        {
            // Parsing into a new dictionary means lookups see either the old set or the finished
            // new one. A failed read still swaps in whatever was parsed, so earlier values are
            // dropped.
            Dictionary<string, string> loaded = new Dictionary<string, string>();
            try
            {
                foreach (string line in File.ReadAllLines(file))
                {
                    string entry = line.Trim();
                    int index = entry.IndexOf('=');
                    // The line is split at the first '=', so "a=b=c" gives key "a" and value
                    // "b=c". Blank lines, lines without '=' (index -1) and lines starting with '='
                    // (index 0) are skipped.
                    if (entry.StartsWith("#") || index <= 0)
                        continue;
                    // A repeated key keeps its last value.
                    loaded[entry.Substring(0, index).Trim()] = entry.Substring(index + 1).Trim();
                }
            }
            catch (Exception e)
            {
                log.Error("ConfigProperties: could not read the configuration file " + file);
                MyException.DumpException(e);
            }
            properties = loaded;
        }

        public string getPropertyValue(string key)
        {
            string value;
            return properties.TryGetValue(key, out value) ? value : null;
        }
    }
}
