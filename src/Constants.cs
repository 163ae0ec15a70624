/*
 * Default remote settings location and the local file it downloads to.
 */
namespace MBSettingDL
{
    public static class Constants
    {
        public const string SETTING_URL = "https://files.example/backup/drpbxdt/settings.json";
        public const string LOCAL_PATH = "settings.json";
    }
}
