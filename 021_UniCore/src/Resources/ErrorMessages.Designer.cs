namespace Uni.Core.Resources {
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    // This class was written by hand in the form the StronglyTypedResourceBuilder gives;
    // each property reads the entry of ErrorMessages.resx with its name.
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public class ErrorMessages {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        internal ErrorMessages() {
        }
        
        /// <summary>
        ///   Returns the cached ResourceManager instance used by this class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if ((resourceMan == null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Uni.Core.Resources.ErrorMessages", typeof(ErrorMessages).Assembly);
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
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The {Item} could not be found. {AdditionalInfo}.
        /// </summary>
        public static string AffectedItemsAreMissing {
            get {
                return ResourceManager.GetString("AffectedItemsAreMissing", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to {0}.
        /// </summary>
        public static string Arg0 {
            get {
                return ResourceManager.GetString("Arg0", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Error.
        /// </summary>
        public static string ErrorTitle {
            get {
                return ResourceManager.GetString("ErrorTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The operation failed. {MessageResourceId}.
        /// </summary>
        public static string GenericFailure {
            get {
                return ResourceManager.GetString("GenericFailure", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The volume on the layer disk '{DiskPath}' is not valid..
        /// </summary>
        public static string InvalidLayerVolume {
            get {
                return ResourceManager.GetString("InvalidLayerVolume", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to {Context} cannot start because a file system filter driver is loaded at an altitude that conflicts with it..
        /// </summary>
        public static string JAVAC_AltitudeCheck_error_message {
            get {
                return ResourceManager.GetString("JAVAC_AltitudeCheck_error_message", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The logon status could not be read from the layering service..
        /// </summary>
        public static string LogonStatusFailed {
            get {
                return ResourceManager.GetString("LogonStatusFailed", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The layer disk '{DiskPath}' holds more than one volume..
        /// </summary>
        public static string MultipleLayerVolumes {
            get {
                return ResourceManager.GetString("MultipleLayerVolumes", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The layer disk '{DiskPath}' holds no volume..
        /// </summary>
        public static string NoLayerVolume {
            get {
                return ResourceManager.GetString("NoLayerVolume", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Services in your user layer could not be started because their drivers are not signed..
        /// </summary>
        public static string ULayerUserLayerDriversNotSignedMessage {
            get {
                return ResourceManager.GetString("ULayerUserLayerDriversNotSignedMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Your user layer is unavailable. You can work, but your changes will not be saved..
        /// </summary>
        public static string ULayerUserLayerInaccessibleDefaultMessage {
            get {
                return ResourceManager.GetString("ULayerUserLayerInaccessibleDefaultMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Your user layer is in use on another machine. You can work, but your changes will not be saved..
        /// </summary>
        public static string ULayerUserLayerInUseDefaultMessage {
            get {
                return ResourceManager.GetString("ULayerUserLayerInUseDefaultMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Your user layer could not be attached because the operating system disk was not reverted..
        /// </summary>
        public static string ULayerUserLayerOsDiskNotRevertedDefaultMessage {
            get {
                return ResourceManager.GetString("ULayerUserLayerOsDiskNotRevertedDefaultMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Your user layer was made for a later version of Windows and cannot be used on this one..
        /// </summary>
        public static string ULayerUserLayerOsDowngradeDefaultMessage {
            get {
                return ResourceManager.GetString("ULayerUserLayerOsDowngradeDefaultMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Your user layer could not be repaired..
        /// </summary>
        public static string ULayerUserLayerRepairFailureMessage {
            get {
                return ResourceManager.GetString("ULayerUserLayerRepairFailureMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The user personalization layer could not be loaded..
        /// </summary>
        public static string UplLoadFailed {
            get {
                return ResourceManager.GetString("UplLoadFailed", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The user layer size of {SpecifiedSize} GB is outside the allowed range of {MinimumSize} to {MaximumSize} GB..
        /// </summary>
        public static string USERLAYERBOGUSSIZE {
            get {
                return ResourceManager.GetString("USERLAYERBOGUSSIZE", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The user layer folder could not be found..
        /// </summary>
        public static string UserLayerDirectoryNotFound {
            get {
                return ResourceManager.GetString("UserLayerDirectoryNotFound", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to {MessageResourceId}.
        /// </summary>
        public static string UserLayerError {
            get {
                return ResourceManager.GetString("UserLayerError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The Windows build version '{VersionString}' could not be read..
        /// </summary>
        public static string UserLayerInvalidVersionFormatMessage {
            get {
                return ResourceManager.GetString("UserLayerInvalidVersionFormatMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to {MessageResourceId}.
        /// </summary>
        public static string UserLayerOsDowngradeDefaultMessage {
            get {
                return ResourceManager.GetString("UserLayerOsDowngradeDefaultMessage", resourceCulture);
            }
        }
    }
}
