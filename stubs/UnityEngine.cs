// Stand-in for the Unity engine and Unity Analytics: called members only. Resources are the files copied to Resources/
// beside the program, player prefs a file in the persistent data folder; analytics events go to the log.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace UnityEngine
{
    /// <summary>Base of the engine's assets.</summary>
    public class Object
    {
        /// <summary>The asset's name.</summary>
        public string name { get; set; }
    }

    /// <summary>A resource file read as text or bytes.</summary>
    public class TextAsset : Object
    {
        private readonly string filePath;

        /// <summary>Creates the asset of a file; its name is the file name less the last extension.</summary>
        public TextAsset(string filePath)
        {
            this.filePath = filePath;
            name = Path.GetFileNameWithoutExtension(filePath);
        }

        /// <summary>The file's text.</summary>
        public string text
        {
            get { return File.ReadAllText(filePath); }
        }

        /// <summary>The file's bytes.</summary>
        public byte[] bytes
        {
            get { return File.ReadAllBytes(filePath); }
        }
    }

    /// <summary>Loads the assets that the build copied into Resources/ beside the program.</summary>
    public static class Resources
    {
        private static readonly string Root = Path.Combine(AppContext.BaseDirectory, "Resources");

        /// <summary>Loads the asset at path (a path below Resources/ without its extension), or null.</summary>
        public static T Load<T>(string path) where T : Object
        {
            return LoadAll<T>(Path.GetDirectoryName(path)).FirstOrDefault(asset => asset.name == Path.GetFileName(path));
        }

        /// <summary>Loads every asset in the folder at path.</summary>
        public static T[] LoadAll<T>(string path) where T : Object
        {
            string directory = Path.Combine(Root, path);
            if (!Directory.Exists(directory))
            {
                return new T[0];
            }

            return Directory.GetFiles(directory).Select(file => new TextAsset(file)).OfType<T>().ToArray();
        }
    }

    /// <summary>Player preferences, kept in a file in the persistent data folder.</summary>
    public static class PlayerPrefs
    {
        private static string loadedPath;
        private static Dictionary<string, string> values;

        private static string FilePath
        {
            get { return Path.Combine(Application.persistentDataPath, "PlayerPrefs.json"); }
        }

        private static Dictionary<string, string> Values
        {
            get
            {
                if (loadedPath != FilePath)
                {
                    loadedPath = FilePath;
                    values = File.Exists(loadedPath) ? JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(loadedPath)) : new Dictionary<string, string>();
                }

                return values;
            }
        }

        /// <summary>True if the key has a value.</summary>
        public static bool HasKey(string key)
        {
            return Values.ContainsKey(key);
        }

        /// <summary>The key's text, or an empty string.</summary>
        public static string GetString(string key)
        {
            string value;
            return Values.TryGetValue(key, out value) ? value : string.Empty;
        }

        /// <summary>Sets the key's text.</summary>
        public static void SetString(string key, string value)
        {
            Values[key] = value;
        }

        /// <summary>The key's number, or defaultValue.</summary>
        public static int GetInt(string key, int defaultValue = 0)
        {
            int value;
            return int.TryParse(GetString(key), out value) ? value : defaultValue;
        }

        /// <summary>Sets the key's number.</summary>
        public static void SetInt(string key, int value)
        {
            SetString(key, value.ToString());
        }

        /// <summary>Writes the preferences to their file.</summary>
        public static void Save()
        {
            Directory.CreateDirectory(Application.persistentDataPath);
            File.WriteAllText(FilePath, JsonConvert.SerializeObject(Values));
        }
    }

    /// <summary>The application's settings.</summary>
    public static class Application
    {
        /// <summary>The folder kept from one run to the next; the host points it at a folder of its own.</summary>
        public static string persistentDataPath { get; set; } = Path.Combine(Path.GetTempPath(), identifier);

        /// <summary>The game's bundle id, as the player settings give it.</summary>
        public static string identifier
        {
            get { return "com.example.template"; }
        }
    }

    /// <summary>The device's details.</summary>
    public static class SystemInfo
    {
        /// <summary>The device's id: here, the machine's name.</summary>
        public static string deviceUniqueIdentifier
        {
            get { return Environment.MachineName; }
        }
    }

    /// <summary>The engine's log.</summary>
    public static class Debug
    {
        /// <summary>Writes the message to the console.</summary>
        public static void Log(object message)
        {
            Console.WriteLine(message);
        }
    }

    /// <summary>The old web helper.</summary>
    public static class WWW
    {
        /// <summary>Escapes the text to stand in a url.</summary>
        public static string EscapeURL(string text)
        {
            return System.Net.WebUtility.UrlEncode(text);
        }
    }
}

namespace UnityEngine.Analytics
{
    /// <summary>Unity Analytics: the service is not rebuilt, its events are written to the log.</summary>
    public static class Analytics
    {
        /// <summary>Sends a custom event with its data.</summary>
        public static void CustomEvent(string customEventName, IDictionary<string, object> eventData)
        {
            Debug.Log("Analytics event " + customEventName + ": " + string.Join(", ", eventData.Select(pair => pair.Key + "=" + pair.Value)));
        }
    }
}
