using System.Configuration;
using System.Diagnostics;

namespace MimeVio.Properties
{
	// Application settings: SecurityKey (from the application's config file) decrypts the terminal's stored password.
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
