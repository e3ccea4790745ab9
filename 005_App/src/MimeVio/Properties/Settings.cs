using System.Configuration;
using System.Diagnostics;

namespace MimeVio.Properties
{
	// Application settings: SecurityKey (the key 009 encrypts the PIN with, unless the application's config file sets another) decrypts the terminal's stored password.
	public sealed class Settings : ApplicationSettingsBase
	{
		private static Settings defaultInstance = (Settings)SettingsBase.Synchronized(new Settings());

		public static Settings Default
		{
			get
			{
				return defaultInstance;
			}
		}

		[ApplicationScopedSetting]
		[DefaultSettingValue("SecurityKey")]
		[DebuggerNonUserCode]
		public string SecurityKey
		{
			get
			{
				return (string)this["SecurityKey"];
			}
		}
	}
}
