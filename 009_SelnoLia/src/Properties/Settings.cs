namespace SelnoLia.Properties
{
    using System.Configuration;

    // Application settings: SecurityKey is the key the PIN is encrypted with (MainWindow.codePassword).
    internal sealed partial class Settings : ApplicationSettingsBase
    {
        private static Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        [ApplicationScopedSetting]
        [DefaultSettingValue("SecurityKey")]
        public string SecurityKey
        {
            get { return (string)this["SecurityKey"]; }
        }
    }
}
