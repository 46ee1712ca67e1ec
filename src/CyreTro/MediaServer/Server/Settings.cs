/*
 * Persists string settings in a text file named settings under the data root, with one "key value"
 * line per entry split at the first space. If the file is absent, the defaults are copied and
 * written out; otherwise the file alone is loaded and the defaults are not consulted. Each
 * assignment through the indexer rewrites the whole file.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace CyreTro.MediaServer.Server
{
    public class Settings : ISettings
    {
        private readonly string iPath;
        private readonly Dictionary<string, string> iSettings;

        public Settings(string aDataRoot, IDictionary<string, string> aDefaults)
        {
            iPath = Path.Combine(aDataRoot, "settings");
            if (!File.Exists(iPath))
            {
                iSettings = new Dictionary<string, string>(aDefaults);
                WriteSettings();
            }
            else
            {
                iSettings = new Dictionary<string, string>();
                using (StreamReader reader = new StreamReader(new FileStream(iPath, FileMode.Open, FileAccess.Read)))
                {
                    while (true)
                    {
                        string setting = reader.ReadLine();
                        if (setting == null)
                        {
                            break;
                        }
                        // A split limit of 2 keeps any spaces inside the value. Lines with no
                        // space are skipped, and a repeated key makes Add throw.
                        string[] split = setting.Split(new char[] { ' ' }, 2);
                        if (split.Length == 2)
                        {
                            iSettings.Add(split[0], split[1]);
                        }
                    }
                }
            }
        }

        private void WriteSettings()
        {
            // Write errors are swallowed, so the in-memory value stays set even when the file is
            // not updated.
            try
            {
                using (StreamWriter writer = new StreamWriter(new FileStream(iPath, FileMode.Create, FileAccess.Write)))
                {
                    foreach (KeyValuePair<string, string> setting in iSettings)
                    {
                        writer.WriteLine("{0} {1}", setting.Key, setting.Value);
                    }
                    writer.Close();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// A key that is not present reads as null rather than throwing.
        /// </summary>
        public string this[string aKey]
        {
            get
            {
                string value;
                if (iSettings.TryGetValue(aKey, out value))
                {
                    return value;
                }
                else
                {
                    return null;
                }
            }
            set
            {
                iSettings[aKey] = value;
                WriteSettings();
            }
        }
    }
}
