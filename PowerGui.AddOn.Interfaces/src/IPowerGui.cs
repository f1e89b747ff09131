namespace PowerGui.AddOn.Interfaces
{
    using System;
    using System.Collections.Generic;
    
    /// <summary>
    /// PowerGUI Add-on environment for the ISE.
    /// </summary>
    [System.Runtime.InteropServices.Guid("8C2F4E1A-3B7D-4F6A-9E21-5D0B7C3A1F42")]
    public interface IPowerGui
    {
        /// <summary>
        /// Specifies whether the PowerGUI module has been installed or not.
        /// </summary>
        bool Installed { get; }

        /// <summary>
        /// Specifies the installed location of the PowerGUI module.
        /// </summary>
        string InstallPath { get; }

        /// <summary>
        /// Initializes the powergui module.
        /// </summary>
        void Initialize();

        /// <summary>
        /// The console instance.
        /// </summary>
        Lazy<IConsole> Console { get; }
        
        /// <summary>
        /// Creates an empty editor instance.
        /// </summary>
        /// <returns>Object that can interact with an interface of an ISE Editor instance.</returns>
        IScriptEditor CreateEditorInstance();

        /// <summary>
        /// Loads a script file in the editor and returns the instance.
        /// </summary>
        /// <param name="fileName">Name of the script to be loaded.</param>
        /// <returns>Object that can interact with an interface of an ISE Editor instance.</returns>
        IScriptEditor CreateEditorInstance(string fileName);
        
        /// <summary>
        /// Provides access to debugger information the current PowerShell debugger session.
        /// </summary>
        IDebugger Debugger { get; }
        
        /// <summary>
        /// Provides access to all editors.
        /// </summary>
        IEnumerable<IScriptEditor> Editors { get; }
    }
}
