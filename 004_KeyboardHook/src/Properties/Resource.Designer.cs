namespace KeyboardHook.Properties {
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Resource {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        internal Resource() {
        }
        
        /// <summary>
        ///   Returns the cached ResourceManager instance used by this class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    resourceMan = new global::System.Resources.ResourceManager("KeyboardHook.Properties.Resource", typeof(Resource).Assembly);
                }
                return resourceMan;
            }
        }
        
        internal static string ComboUndefined {
            get {
                return ResourceManager.GetString("ComboUndefined");
            }
        }
        
        internal static string HintInvalidKey {
            get {
                return ResourceManager.GetString("HintInvalidKey");
            }
        }
        
        internal static string MsgConfirmOverride {
            get {
                return ResourceManager.GetString("MsgConfirmOverride");
            }
        }
        
        internal static string TitleMsg {
            get {
                return ResourceManager.GetString("TitleMsg");
            }
        }
    }
}
