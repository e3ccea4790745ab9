using System.CodeDom.Compiler;
using System.Configuration;
using System.Diagnostics;

namespace com.CyteviaPay.Lib.Properties
{
    [GeneratedCode("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "12.0.0.0")]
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

        [UserScopedSetting]
        [DefaultSettingValue("COM7")]
        [DebuggerNonUserCode]
        public string ComPort
        {
            get
            {
                return (string)this["ComPort"];
            }
            set
            {
                this["ComPort"] = (object)value;
            }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        [DebuggerNonUserCode]
        public bool Comms
        {
            get
            {
                return (bool)this[StringDecoder.Decode("FūɮͯѲ")];
            }
            set
            {
                this[StringDecoder.Decode("FūɮͯѲ")] = (object)value;
            }
        }
    }
}
