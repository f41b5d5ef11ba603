/*
 * Holds the user's settings in public static fields that ReadSettingsValues fills, and writes
 * single keys back with UpdateSettingValue. A write does not refresh the fields, so callers read
 * again afterwards. Reads fall back to the shipped defaults file until the first write creates the
 * user's file, which then starts as the defaults plus the changed key. Each write reloads the
 * whole file, changes one key and saves it under _fileLock, so two writers in this process don't
 * drop each other's change.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ElraRex.classes
{
    /// <summary>
    /// The user's settings, kept as JSON in %LOCALAPPDATA%\CalvaRix Browser\settings.json beside the
    /// log. The program ships its defaults as settings.json next to the executable.
    /// </summary>
    public static class clsSettings
    {
        public static string sWebAddress = "";
        public static bool bUseSaveAs;
        /// <summary>
        /// Starts as "0.8", but ReadSettingsValues sets it to an empty string when the file lacks
        /// postProcessorDelay.
        /// </summary>
        public static string sPostProcessorDelay = "0.8";
        public static bool bGivePermission;
        public static string UserName = "";
        public static string PasswordEncrypt = "";
        public static bool bIsGenStairs;
        public static string ClockWarnDate = "";
        public static string HeartbeatDate = "";
        public static string UpdateUrl = "";

        private const string PostProcessorsKey = "postProcessors";
        private static readonly object _fileLock = new object();

        public static string SettingsPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CalvaRix Browser", "settings.json");

        public static string DefaultSettingsPath => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "settings.json");

        public static void ReadSettingsValues()
        {
            JObject json = Load();
            sWebAddress = (string)json["webAddress"] ?? "";
            // The nullable casts give null for a missing key or a JSON null, so absent flags read
            // as false and absent strings as "".
            bUseSaveAs = (bool?)json["useSaveAs"] ?? false;
            sPostProcessorDelay = (string)json["postProcessorDelay"] ?? "";
            bGivePermission = (bool?)json["givePermission"] ?? false;
            UserName = (string)json["userName"] ?? "";
            PasswordEncrypt = (string)json["password"] ?? "";
            bIsGenStairs = (bool?)json["isGenStairs"] ?? false;
            ClockWarnDate = (string)json["clockWarnDate"] ?? "";
            HeartbeatDate = (string)json["heartbeatDate"] ?? "";
            UpdateUrl = (string)json["updateUrl"] ?? "";
        }

        public static void UpdateSettingValue(string key, object value)
        {
            lock (_fileLock)
            {
                JObject json = Load();
                // A null value is stored as a JSON null rather than removing the key;
                // ReadSettingsValues then falls back as for a missing key.
                json[key] = value == null ? JValue.CreateNull() : JToken.FromObject(value);
                Save(json);
            }
        }

        /// <summary>The SHA-256 the user approved for this post-processor, or null.</summary>
        public static string ApprovedPostProcessorHash(string path)
        {
            // JObject keys are case-sensitive, so the same file written with other case or
            // separators has no approval.
            return (string)(Load()[PostProcessorsKey] as JObject)?[path];
        }

        public static void ApprovePostProcessor(string path, string hash)
        {
            lock (_fileLock)
            {
                JObject json = Load();
                // Keeps earlier approvals; approving a path again replaces its hash.
                JObject approved = json[PostProcessorsKey] as JObject ?? new JObject();
                approved[path] = hash;
                json[PostProcessorsKey] = approved;
                Save(json);
            }
        }

        private static JObject Load()
        {
            // The user's file wins once it exists; with neither file, an empty object gives every
            // field its fallback. A malformed file makes JObject.Parse throw to the caller.
            string path = File.Exists(SettingsPath) ? SettingsPath : DefaultSettingsPath;
            if (!File.Exists(path)) return new JObject();
            return JObject.Parse(File.ReadAllText(path));
        }

        private static void Save(JObject json)
        {
            // Saving always targets the user's file, never the defaults next to the executable.
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath));
            File.WriteAllText(SettingsPath, json.ToString(Formatting.Indented));
        }
    }
}
