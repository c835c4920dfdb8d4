/*
 * Application-scoped settings with defaults: the path of the e-mail logo, empty unless set, and
 * the database server name, localhost unless set.
 */
namespace LanviTia.HaulSist.Scheduler.Properties
{
    using System.Configuration;

    internal sealed class Settings : ApplicationSettingsBase
    {
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        [ApplicationScopedSetting]
        [DefaultSettingValue("")]
        public string LogoEmail => (string)this["LogoEmail"];

        [ApplicationScopedSetting]
        [DefaultSettingValue("localhost")]
        public string ServerName => (string)this["ServerName"];
    }
}
