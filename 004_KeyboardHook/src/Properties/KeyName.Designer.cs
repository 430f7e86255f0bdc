namespace KeyboardHook.Properties {
    /// <summary>
    ///   A strongly-typed resource class for the display names of commands, looked up by the
    ///   Command's name.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class KeyName {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        internal KeyName() {
        }
        
        /// <summary>
        ///   Returns the cached ResourceManager instance used by this class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    resourceMan = new global::System.Resources.ResourceManager("KeyboardHook.Properties.KeyName", typeof(KeyName).Assembly);
                }
                return resourceMan;
            }
        }
    }
}
