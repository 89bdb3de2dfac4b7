using System;

namespace RalteVio.Launcher
{
    /// <summary>Имя и версия лаунчера, адреса страниц сайта игры.</summary>
    public static class LauncherInfo
    {
        /// <summary>Версия запущенного лаунчера; с ней Updater сравнивает min_launcher.</summary>
        public const string Version = "1.2.0";

        public const string UserAgent = "RalteVioLauncher/" + Version;

        /// <summary>Страница «Что нового» о версии на сайте игры; без версии — список всех.</summary>
        public static string WhatsNewUrl(string version)
        {
            return "https://raltevio.online/whats-new/" + (string.IsNullOrEmpty(version) ? string.Empty : Uri.EscapeDataString(version));
        }
    }
}
