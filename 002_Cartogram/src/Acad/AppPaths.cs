/*
 * Builds the plugin's data folder paths under the current user's local application data folder,
 * using three path segments from the string table, and places the settings and export folders one
 * further segment below that base. The getters only compute paths. Only EnsureAppDataFolder
 * touches the disk.
 */
using System;
using System.IO;
using Resources;

namespace Cartogram2
{
    /// <summary>
    /// Папки данных плагина в локальном профиле пользователя.
    /// </summary>
    internal static class AppPaths
    {
        public static string GetAppDataFolder()
        {
            string localData = Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData);
            return Path.Combine(
                localData,
                StringTable.GetString306(),
                StringTable.GetString307(),
                StringTable.GetString308());
        }

        public static string GetSettingsFolder()
        {
            return Path.Combine(GetAppDataFolder(), StringTable.GetString309());
        }

        public static string GetExportFolder()
        {
            return Path.Combine(GetAppDataFolder(), StringTable.GetString310());
        }

        public static void EnsureAppDataFolder()
        {
            // CreateDirectory also creates any missing parent folders and does nothing when the
            // folder already exists. It creates only the base folder, not the settings or export
            // subfolders.
            Directory.CreateDirectory(GetAppDataFolder());
        }
    }
}
