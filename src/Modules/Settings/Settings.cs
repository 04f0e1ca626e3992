/*
 * Keeps the application's settings in one shared static model and moves it to and from
 * settings.json in the preferences directory. Loading replaces the model only when the file
 * exists, is non-empty and deserializes to a non-null object. Otherwise the default instance
 * created at startup stays in place.
 */
using System;
using System.IO;
using System.Text.Json;
using DragonDrop.Modules.FileSystem;

namespace DragonDrop.Modules.Settings;

public static class Settings
{
    /// <summary>
    /// Starts as a default instance, so readers get values even when no file has ever been loaded.
    /// </summary>
    public static Models.Settings.SettingsModel SettingsModel { get; set; } = new();

    /// <summary>
    /// Returns true only when the model was replaced. Read or parse errors are printed and reported
    /// as false, never thrown.
    /// </summary>
    public static bool LoadSettings()
    {
        try
        {
            // Settings live in the preferences dir.
            // A missing settings.json on first run is normal and handled by the early return.
            var fileName = $"{SpecialPaths.PreferencesPath}{Path.DirectorySeparatorChar}settings.json";

            if (!File.Exists(fileName))
                return false;

            var jsonFile = File.ReadAllText(fileName);

            if (string.IsNullOrEmpty(jsonFile))
                return false;

            var settings = JsonSerializer.Deserialize<Models.Settings.SettingsModel>(jsonFile);
            if (settings == null)
                return false;

            SettingsModel = settings;
            return true;
        }
        catch (Exception ex)
        {
            Console.WriteLine(ex);
        }

        return false;
    }

    /// <summary>
    /// Writes the whole current model, overwriting any previous file. Failures are printed and
    /// returned as false.
    /// </summary>
    public static bool SaveSettings()
    {
        try
        {
            var folderPath = SpecialPaths.PreferencesPath;

            // The directory is created first because File.WriteAllText does not create missing
            // folders.
            if (!Directory.Exists(folderPath))
            {
                Directory.CreateDirectory(folderPath);
            }

            var fileName = $"{folderPath}{Path.DirectorySeparatorChar}settings.json";
            var jsonStr = JsonSerializer.Serialize(SettingsModel);

            File.WriteAllText(fileName, jsonStr);
            return true;
        }
        catch (Exception ex)
        {
            Console.WriteLine(ex);
        }

        return false;
    }
}
