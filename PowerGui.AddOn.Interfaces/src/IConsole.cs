namespace PowerGui.AddOn.Interfaces
{
    /// <summary>
    /// The editor's PowerShell console.
    /// </summary>
    public interface IConsole
    {
    }
}
