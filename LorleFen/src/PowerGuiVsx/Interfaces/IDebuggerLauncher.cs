/*
 * Declares one operation that starts debugging using the Visual Studio shell, debugger, an editor
 * factory and integer flags.
 */
using Microsoft.VisualStudio.Shell.Interop;


namespace PowerGuiVsx.Interfaces
{
    /// <summary>
    /// The fixed GUID gives this interface a stable identity for COM interop.
    /// </summary>
    [System.Runtime.InteropServices.Guid("4F8E2C71-9A3B-4D06-B5E8-0C7F1A2D3B64")]
    public interface IDebuggerLauncher
    {
        void LaunchDebugger(IVsUIShell shell, IVsDebugger debugger, IEditorFactory factory, int launchFlags);
    }
}
