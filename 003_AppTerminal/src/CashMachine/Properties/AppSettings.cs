/*
 * Exposes one shared settings instance through Default: the static constructor builds it once and
 * wraps it with SettingsBase.Synchronized, so concurrent callers reach a thread-synchronized
 * wrapper rather than the bare instance.
 */
using System.Management;
using System.Resources;
namespace CashMachine.Properties
{
	[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "12.0.0.0")]
	internal sealed class AppSettings : global::System.Configuration.ApplicationSettingsBase
	{
		private static AppSettings defaultInstance;
		public static AppSettings Default
		{
			get
			{
				return AppSettings.defaultInstance;
			}
		}
		public AppSettings()
		{
		}
		static AppSettings()
		{
			AppSettings.defaultInstance = (AppSettings)global::System.Configuration.SettingsBase.Synchronized(new AppSettings());
		}
	}
}
