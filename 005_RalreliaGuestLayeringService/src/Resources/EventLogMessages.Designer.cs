namespace Ralrelia.Guest.LayeringService.Resources {
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    // This class was written by hand in the form the StronglyTypedResourceBuilder gives;
    // each property reads the entry of EventLogMessages.resx with its name.
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    internal class EventLogMessages {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        internal EventLogMessages() {
        }
        
        /// <summary>
        ///   Returns the cached ResourceManager instance used by this class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if ((resourceMan == null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Ralrelia.Guest.LayeringService.Resources.EventLogMessages", typeof(EventLogMessages).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Overrides the current thread's CurrentUICulture property for all
        ///   resource lookups using this strongly typed resource class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Layer {0:x} revision {1} is assigned but was built for a different OS layer than this machine's image; it will not be delivered..
        /// </summary>
        internal static string AssignmentWithDifferentOsLayer {
            get {
                return ResourceManager.GetString("AssignmentWithDifferentOsLayer", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Layer {0:x} revision {1} is assigned and names no OS layer; it will be delivered whatever this machine's OS layer is..
        /// </summary>
        internal static string AssignmentWithOsSwitching {
            get {
                return ResourceManager.GetString("AssignmentWithOsSwitching", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Layer assignments were found, but the {0} they refer to could not be found..
        /// </summary>
        internal static string AssignmentsWithoutItemsError {
            get {
                return ResourceManager.GetString("AssignmentsWithoutItemsError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to {0}: the FSLogix filter driver Frxdrvvt has the altitude {1}, but {2} is needed. The layers cannot be delivered..
        /// </summary>
        internal static string FsLogixIncorrectAltitude {
            get {
                return ResourceManager.GetString("FsLogixIncorrectAltitude", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The disk of layer {0} revision {1} could not be attached..
        /// </summary>
        internal static string LayerRevisionDiskError {
            get {
                return ResourceManager.GetString("LayerRevisionDiskError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The disk of layer {0} revision {1} could not be attached: {2}.
        /// </summary>
        internal static string LayerRevisionDiskErrorWithAppError {
            get {
                return ResourceManager.GetString("LayerRevisionDiskErrorWithAppError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The layers could not be delivered for this logon. See the service log for details..
        /// </summary>
        internal static string LayeringFailure {
            get {
                return ResourceManager.GetString("LayeringFailure", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Layer {0:x} revision {1} is assigned but is missing from the layer repository; it will not be delivered..
        /// </summary>
        internal static string MissingLayerRevisionsWarning {
            get {
                return ResourceManager.GetString("MissingLayerRevisionsWarning", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The user layer share {0} is assigned but is missing from the share list..
        /// </summary>
        internal static string MissingUserLayerShare {
            get {
                return ResourceManager.GetString("MissingUserLayerShare", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The machine groups could not be refreshed from Active Directory. The last known groups are used until the refresh succeeds..
        /// </summary>
        internal static string RefreshFromAdError {
            get {
                return ResourceManager.GetString("RefreshFromAdError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The machine groups are refreshed from Active Directory again..
        /// </summary>
        internal static string RefreshFromAdRestored {
            get {
                return ResourceManager.GetString("RefreshFromAdRestored", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The layer script {0} was run and returned {2} (run succeeded: {1})..
        /// </summary>
        internal static string ScriptPathRunRetunedAStatus {
            get {
                return ResourceManager.GetString("ScriptPathRunRetunedAStatus", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Layer {0} revision {1} is still being copied to the layer repository; it will be delivered at a later logon..
        /// </summary>
        internal static string TempLayerRevisionsWarning {
            get {
                return ResourceManager.GetString("TempLayerRevisionsWarning", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Layer {0} revision {1} was not delivered: the most layers the filter driver can hold are configured..
        /// </summary>
        internal static string TooManyConfiguredLayersError {
            get {
                return ResourceManager.GetString("TooManyConfiguredLayersError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Layers delivered to {0}: {1}.
        /// </summary>
        internal static string UsersLayerInfo {
            get {
                return ResourceManager.GetString("UsersLayerInfo", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to No layers were delivered to {0}..
        /// </summary>
        internal static string UsersLayerInfoNoLayers {
            get {
                return ResourceManager.GetString("UsersLayerInfoNoLayers", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The user layer size of {0} GB is outside the allowed range of {1} to {2} GB..
        /// </summary>
        internal static string UsersUserLayerBogusSize {
            get {
                return ResourceManager.GetString("UsersUserLayerBogusSize", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The user layer of {0} could not be loaded..
        /// </summary>
        internal static string UsersUserLayerLoadFailed {
            get {
                return ResourceManager.GetString("UsersUserLayerLoadFailed", resourceCulture);
            }
        }
    }
}
