/*
 * Gives access to a cached resource manager for this assembly's resources and to a stored culture
 * value.
 */
namespace CashMachine.Properties
{
	[global::System.CodeDom.Compiler.GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0"), global::System.Diagnostics.DebuggerNonUserCode]
	internal class LocalizedText
	{
		private static global::System.Resources.ResourceManager resourceManager;
		private static global::System.Globalization.CultureInfo culture;
		internal LocalizedText()
		{
		}
		[global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Advanced)]
		internal static global::System.Resources.ResourceManager ResourceManager
		{
			get
			{
				// The manager is built on the first read and kept in the static field, so later
				// reads return the same object; its base name comes from StringDecoder.Decode and
				// it loads from the assembly that contains LocalizedText.
				if (object.ReferenceEquals(LocalizedText.resourceManager, null))
				{
					LocalizedText.resourceManager = new global::System.Resources.ResourceManager(StringDecoder.Decode("࠭"), typeof(global::CashMachine.Properties.LocalizedText).Assembly);
				}
				return LocalizedText.resourceManager;
			}
		}
		[global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Advanced)]
		internal static global::System.Globalization.CultureInfo Culture
		{
			get
			{
				// Culture stays null until a caller assigns it; this class only stores the value.
				return LocalizedText.culture;
			}
			set
			{
				LocalizedText.culture = value;
			}
		}
	}
}
