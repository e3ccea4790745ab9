/*
 * LogWriter appends timestamped lines to a file beside the executing assembly and echoes them to
 * the console, keeping only messages whose level is at or below a threshold fixed in its
 * constructor. A single static lock serializes writes across all instances. AppSettings exposes
 * one shared, synchronized settings instance with a single boolean value. Resources creates its
 * ResourceManager on first access, reuses it after that, and holds an optional culture override.
 */
using System;
using System.Configuration;
using System.IO;
using System.Reflection;
namespace Logging
{
    class LogWriter
    {
        /// <summary>
        /// Full log file path, set once in the constructor.
        /// </summary>
        String path;
        /// <summary>
        /// Threshold for Write: with 3, calls at levels 0 to 3 are written and level 4 is dropped.
        /// </summary>
        int level;
        public LogWriter(String file)
        {
            // The threshold comes from a decoded literal rather than from configuration.
            String _s = StringDecoder.Decode(@"3ı");
            try
            {
                level = Int32.Parse(_s);
                // Any negative result becomes -1, so every call with a level of 0 or more is
                // rejected.
                if (level < 0)
                    level = -1;
            }
            catch (Exception)
            {
                // If parsing fails, the threshold falls back to 0, so only level-0 messages are
                // kept.
                level = 0;
            }
            // The directory, a decoded piece and the file name are joined by plain concatenation,
            // so the decoded piece must supply whatever separates them.
            this.path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + StringDecoder.Decode(@"]") + file;
        }

        /// <summary>
        /// The lock is static, so instances that share a path still never write to it at the same
        /// time.
        /// </summary>
        private static readonly object locker = new object();
        public static int sequence = 0;
        /// <summary>
        /// Returns true only when the rows were written, and false when the level filters them out
        /// or any exception occurs, since failures are swallowed. An empty row array still opens
        /// and closes the file and returns true.
        /// </summary>
        public Boolean Write(int currentLevel, params string[] row)
        {
            try
            {
                lock (locker)
                {
                    // The level is checked inside the lock, so a rejected call still waits for the
                    // lock.
                    if (currentLevel > level)
                        return false;
                    String _format = StringDecoder.Decode(@"ĽŎŝķĎģƛƖŬźŸōĸĥŵźĄĳŴşŢ");
                    // Append mode: the file is reopened for every call and created if it is
                    // missing.
                    StreamWriter sw = new StreamWriter(path, true);
                    for (int i = 0; i < row.Length; i++)
                    {
                        // Each row gets its own line and its own timestamp, so lines from one call
                        // can differ in time.
                        String to_print = DateTime.Now.ToString(_format) + StringDecoder.Decode(@"!") + row[i];
                        sw.WriteLine(to_print);
                        Console.WriteLine(to_print);
                    }
                    sw.Close();
                    return true;
                }
            }
            catch (Exception)
            {
            }

            // Reached only when an exception was caught above.
            return false;
        }
    }
}
namespace Properties2
{
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "12.0.0.0")]
    internal sealed class AppSettings : global::System.Configuration.ApplicationSettingsBase
    {

        /// <summary>
        /// Created once when the type initializes, and wrapped so that access from several threads
        /// is serialized.
        /// </summary>
        private static AppSettings defaultInstance = ((AppSettings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new AppSettings())));

        public static AppSettings Default
        {
            get
            {
                return defaultInstance;
            }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        public bool hasEMV
        {
            get
            {
                // Read by key from the settings store and cast to bool.
                return ((bool)(this["hasEMV"]));
            }
        }
    }
}
namespace Properties2
{
    using System;
    
    
    /// <summary>
    ///   Classe di risorse fortemente tipizzata per la ricerca di stringhe localizzate.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Resources
    {
        private static global::System.Resources.ResourceManager resourceMan;
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources() {
        }
        
        /// <summary>
        ///   Restituisce l'istanza di ResourceManager utilizzata da questa classe.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    // Built only on the first read and then cached in resourceMan, with the base
                    // name decoded at run time.
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager(StringDecoder.Decode("ĽŎŖŴũ0ūƛƗơżǾǻũŰŘſĸƍžſÑśƈŌƧţŘÜĺƕźŞÍŭźĺÔũŰÖũŸŔĸÍžſßŠƎġŶŤÒĶųũ/ĎŷŰ\u0019Ʀ\u0018űţŰŻ̄ϥϵŮũğ"), typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Esegue l'override della proprietà CurrentUICulture del thread corrente per tutte le
        ///   ricerche di risorse eseguite utilizzando questa classe di risorse specifica e fortemente tipizzata.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                // A non-null value replaces the thread's UI culture for lookups made through this
                // class.
                resourceCulture = value;
            }
        }
    }
}
