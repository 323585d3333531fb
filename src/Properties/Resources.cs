/*
 * Exposes bitmaps embedded in the assembly's resources as static typed properties. Each property
 * asks one shared ResourceManager for the object stored under a fixed key and casts it to Bitmap.
 * The manager is created on first use. Each lookup passes the Culture override, so setting Culture
 * before reading a property changes which localized resource set the lookup prefers. While Culture
 * is null, the thread's current UI culture is used.
 */
namespace zConfig.Properties
{
    /// <summary>
    /// The class has an internal constructor and only static members, so callers read the
    /// properties directly rather than creating instances.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "16.0.0.0")]
    internal class Resources
    {
        
        /// <summary>
        /// Cached manager that stays null until ResourceManager is first read and is then reused
        /// for every lookup.
        /// </summary>
        private static global::System.Resources.ResourceManager resourceMan;
        
        /// <summary>
        /// Culture override for every lookup below, null until Culture is assigned.
        /// </summary>
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        /// <summary>
        /// Empty constructor, because the class holds no per-instance state.
        /// </summary>
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources() {
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                // Creation has no lock, so two threads arriving together can each build a manager.
                // The later assignment is kept, and both managers use the same base name and
                // assembly.
                if ((resourceMan == null)) {
                    // The base name must match the embedded resources name. If it does not, every
                    // property below throws MissingManifestResourceException at lookup.
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("zConfig.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                // Null unless set; a null culture makes GetObject use the current UI culture.
                return resourceCulture;
            }
            set {
                // Affects only later reads, because bitmaps already fetched are not refreshed.
                resourceCulture = value;
            }
        }
        
        /// <summary>
        /// Resource keys differ from property names: hyphens and spaces in a key become underscores
        /// in the identifier, as arrow-up-24 does here.
        /// </summary>
        internal static System.Drawing.Bitmap arrow_up_24 {
            get {
                object obj = ResourceManager.GetObject("arrow-up-24", resourceCulture);
                // A missing key makes GetObject return null, which passes through the cast as
                // null. A resource that is not a Bitmap makes the cast throw InvalidCastException.
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap bios {
            get {
                // Each read performs a fresh lookup through the shared manager, and none of these
                // properties caches a value.
                object obj = ResourceManager.GetObject("bios", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap delete2 {
            get {
                object obj = ResourceManager.GetObject("delete2", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap down24 {
            get {
                object obj = ResourceManager.GetObject("down24", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap eraser_orange_32 {
            get {
                object obj = ResourceManager.GetObject("eraser_orange_32", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap Excel_Export_32 {
            get {
                object obj = ResourceManager.GetObject("Excel-Export-32", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap Excel3 {
            get {
                object obj = ResourceManager.GetObject("Excel3", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap folder_page {
            get {
                object obj = ResourceManager.GetObject("folder_page", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        /// folder_page and folder_page1 are distinct keys, each looked up on its own.
        /// </summary>
        internal static System.Drawing.Bitmap folder_page1 {
            get {
                object obj = ResourceManager.GetObject("folder_page1", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap Folder_Up32 {
            get {
                // This key contains a space, which becomes an underscore in the identifier
                // Folder_Up32.
                object obj = ResourceManager.GetObject("Folder Up32", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap Hardware_Chip_icon {
            get {
                object obj = ResourceManager.GetObject("Hardware-Chip-icon", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        /// Hardware-Chip-icon and Hardware-Chip-icon1 are separate keys, so each property can
        /// return a different image.
        /// </summary>
        internal static System.Drawing.Bitmap Hardware_Chip_icon1 {
            get {
                object obj = ResourceManager.GetObject("Hardware-Chip-icon1", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap key_add_icon {
            get {
                object obj = ResourceManager.GetObject("key-add-icon", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap key_remove_icon {
            get {
                object obj = ResourceManager.GetObject("key-remove-icon", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap Open32 {
            get {
                object obj = ResourceManager.GetObject("Open32", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap processor {
            get {
                object obj = ResourceManager.GetObject("processor", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap Save_Add32 {
            get {
                // This key also contains a space, mapped to the underscore in Save_Add32.
                object obj = ResourceManager.GetObject("Save Add32", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap Save32 {
            get {
                object obj = ResourceManager.GetObject("Save32", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
    }
}
