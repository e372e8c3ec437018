namespace CompanionTray.Properties {
    /// <summary>
    ///   The tray's pictures (the padlock of the items that need elevation, the splash), read from
    ///   CompanionTray.Properties.Resources.resources.
    /// </summary>
    internal class Resources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    resourceMan = new global::System.Resources.ResourceManager("CompanionTray.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }
        
        internal static System.Drawing.Bitmap lock_16x16 {
            get {
                return ((System.Drawing.Bitmap)(ResourceManager.GetObject("lock_16x16")));
            }
        }
        
        internal static System.Drawing.Bitmap springcard_companion_app_splash400x400 {
            get {
                return ((System.Drawing.Bitmap)(ResourceManager.GetObject("springcard_companion_app_splash400x400")));
            }
        }
    }
}
