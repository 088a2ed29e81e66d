using System.IO;
using Convert2IDML.Entities;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;

namespace Convert2IDML.SettingUtilities
{
    /// <summary>
    /// Reads and writes the application settings in one section of the JSON settings file. The
    /// file's other sections (the logging configuration) are kept as they are on every save.
    /// </summary>
    public class PreferencesManager
    {
        /// <summary>The section of the settings file that holds the settings object.</summary>
        public const string SettingsSectionName = "xxCaldenixSE";

        private static readonly JsonSerializer Serializer = JsonSerializer.Create(new JsonSerializerSettings
        {
            // Enums are written by name, as the template holds them; numbers are read as well.
            Converters = { new StringEnumConverter() }
        });

        private readonly string _filePathName;

        public PreferencesManager(string filePathName)
        {
            _filePathName = filePathName;
        }

        /// <summary>
        /// A missing file or section gives the defaults of a new settings object; a file that is
        /// not valid JSON throws.
        /// </summary>
        public xxCaldenixSE ReadXxCaldenixSEAppSettings()
        {
            if (!File.Exists(_filePathName))
                return new xxCaldenixSE();

            var section = JObject.Parse(File.ReadAllText(_filePathName))[SettingsSectionName];
            return section is JObject
                ? section.ToObject<xxCaldenixSE>(Serializer)
                : new xxCaldenixSE();
        }

        /// <summary>
        /// Replaces the settings section and leaves the rest of the file as it was; the file and
        /// its folder are created when missing.
        /// </summary>
        public void SaveXxCaldenixSEAppSettings(xxCaldenixSE appSettings)
        {
            var root = File.Exists(_filePathName)
                ? JObject.Parse(File.ReadAllText(_filePathName))
                : new JObject();
            root[SettingsSectionName] = JObject.FromObject(appSettings, Serializer);

            var directory = Path.GetDirectoryName(_filePathName);
            if (!string.IsNullOrEmpty(directory))
                Directory.CreateDirectory(directory);
            File.WriteAllText(_filePathName, root.ToString(Formatting.Indented));
        }
    }
}
