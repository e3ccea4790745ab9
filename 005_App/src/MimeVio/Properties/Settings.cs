using System.Configuration;
using System.Diagnostics;

namespace MimeVio.Properties
{
	// Application settings: the key that decrypts the terminal's stored password.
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
		[DefaultSettingValue("")]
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
