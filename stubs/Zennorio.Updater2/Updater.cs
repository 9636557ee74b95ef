// Stand-in for the maker's updater (Zennorio.Updater2): the update server is not rebuilt, so the
// stand-in finds no update.
namespace Zennorio.Updater2
{
    public static class Updater
    {
        /// <summary>
        /// Whether an update for the program is downloaded and ready to apply: never here.
        /// </summary>
        public static bool IsUpdateReady(string settingsDirPath, string currentVersion) => false;
    }
}
