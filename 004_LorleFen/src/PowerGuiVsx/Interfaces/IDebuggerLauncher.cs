using Microsoft.VisualStudio.Shell.Interop;


namespace PowerGuiVsx.Interfaces
{
    /// <summary>
    /// Contract for starting a script debugging session from the IDE.
    /// </summary>
    public interface IDebuggerLauncher
    {
        /// <summary>
        /// Receives the UI shell, debugger service, editor factory and launch flags.
        /// </summary>
        void LaunchDebugger(IVsUIShell shell, IVsDebugger debugger, IEditorFactory factory, int launchFlags);
    }
}
