using PowerGui.AddOn.Interfaces;

namespace PowerGuiVsx.Interfaces
{
    /// <summary>
    /// The debugger contract under its older name.
    /// </summary>
    public interface IPowerGuiDebugger : IDebugger, IDebuggerLauncher
    {
    }
}
