namespace PowerGuiVsx.Interfaces
{
    /// <summary>
    /// Creates the script editors; handed to the debugger launch.
    /// </summary>
    public interface IEditorFactory
    {
    }
}
