using System;
using System.IO;
using Integrator.Utils;

namespace Integrator.Settings
{
    /// <summary>
    /// Keeps each settings type as one JSON file named after the type, such as
    /// ApplicationSettings.json, in the application files folder.
    /// </summary>
    public class AppSettingsManager
    {
        /// <summary>
        /// The folder that holds App.LogsDir's "Logs" folder.
        /// </summary>
        public static readonly string ApplicationFilesDirectory =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "syvaRio", "Integrator");

        private readonly string _directory;

        public AppSettingsManager() : this(ApplicationFilesDirectory)
        {
        }

        public AppSettingsManager(string directory)
        {
            _directory = directory;
        }

        public T LoadOrDefault<T>() where T : class, new()
        {
            return LoadOrNull<T>() ?? new T();
        }

        public T LoadOrNull<T>() where T : class
        {
            var path = GetPath<T>();
            return File.Exists(path) ? JsonSerializer.JsonDeserialize<T>(File.ReadAllText(path)) : null;
        }

        public void Save<T>(T settings) where T : class
        {
            Directory.CreateDirectory(_directory);
            File.WriteAllText(GetPath<T>(), JsonSerializer.JsonSerialize(settings));
        }

        public void Delete<T>() where T : class
        {
            File.Delete(GetPath<T>());
        }

        private string GetPath<T>()
        {
            return Path.Combine(_directory, typeof(T).Name + ".json");
        }
    }
}
