/*
 * Holds per-user application settings on top of ApplicationSettingsBase, reached through one
 * synchronized shared instance. Each property reads or writes the base indexer under a key equal
 * to its own name and casts the value to its declared type. Values never saved come from the
 * default-value attribute. The settings hold the serial port name, a last version number, the
 * firmware, settings and spreadsheet file names, and the main window's state, position, size and
 * splitter width. Save writes every property back to itself first and then persists through the
 * base class.
 */
namespace zConfig.Properties {
    
    
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "16.10.0.0")]
    internal sealed class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        /// <summary>
        /// Synchronized wraps the instance so indexer access is thread-safe. It is created once,
        /// when the type is first used, and Default returns it to every caller.
        /// </summary>
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }

        // Mono saves a setting that was only read as an empty value: every setting is set before saving.
        public override void Save() {
            // Reading each property yields either its stored value or its default. Assigning that
            // value back marks the property as set, so untouched values are written out with real
            // content.
            foreach (global::System.Configuration.SettingsProperty p in this.Properties) {
                this[p.Name] = this[p.Name];
            }
            // The base Save persists the user-scoped values to the user's configuration file.
            base.Save();
        }
        
        /// <summary>
        /// TProtocol reads this when it builds the port and again in PortOpen. If no port of this
        /// name exists, the open fails there and is only logged.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("COM4")]
        public string PortName {
            get {
                return ((string)(this["PortName"]));
            }
            set {
                this["PortName"] = value;
            }
        }
        
        /// <summary>
        /// Integer that defaults to 0. GetFtpVersion accepts only versions above the maximum it is
        /// given, and it packs 1.0.3 as 65539, so a maximum of 0 lets any matching file through.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int LastVersion {
            get {
                return ((int)(this["LastVersion"]));
            }
            set {
                this["LastVersion"] = value;
            }
        }
        
        /// <summary>
        /// GetFtpVersion and GetFtpVersionTxtGuide save downloads into the directory part of this
        /// path. For the default bare file name that directory part is empty, so Path.Combine
        /// returns just the downloaded name, relative to the working directory.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("z5rs_up_1_0_3.enc")]
        public string strFirmwareFileName {
            get {
                return ((string)(this["strFirmwareFileName"]));
            }
            set {
                this["strFirmwareFileName"] = value;
            }
        }
        
        /// <summary>
        /// Defaults to a bare file name, which resolves against the working directory unless a full
        /// path is stored.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("settings.xml")]
        public string strSettingFileName {
            get {
                return ((string)(this["strSettingFileName"]));
            }
            set {
                this["strSettingFileName"] = value;
            }
        }
        
        /// <summary>
        /// Stored as the FormWindowState enum; the default text Normal converts to
        /// FormWindowState.Normal.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Normal")]
        public global::System.Windows.Forms.FormWindowState formState {
            get {
                return ((global::System.Windows.Forms.FormWindowState)(this["formState"]));
            }
            set {
                this["formState"] = value;
            }
        }
        
        /// <summary>
        /// Position and size defaults are left 0, top 0, width 680 and height 550.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int FormLeft {
            get {
                return ((int)(this["FormLeft"]));
            }
            set {
                this["FormLeft"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int FormTop {
            get {
                return ((int)(this["FormTop"]));
            }
            set {
                this["FormTop"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("680")]
        public int FormWidth {
            get {
                return ((int)(this["FormWidth"]));
            }
            set {
                this["FormWidth"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("550")]
        public int FormHeight {
            get {
                return ((int)(this["FormHeight"]));
            }
            set {
                this["FormHeight"] = value;
            }
        }
        
        /// <summary>
        /// The property name, with its spelling, is also the stored key. Renaming the property
        /// would change which saved value is read, and older stored values would fall back to the
        /// default of 230.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("230")]
        public int split1Widh {
            get {
                return ((int)(this["split1Widh"]));
            }
            set {
                this["split1Widh"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string strExcelFileName {
            get {
                return ((string)(this["strExcelFileName"]));
            }
            set {
                this["strExcelFileName"] = value;
            }
        }
    }
}
