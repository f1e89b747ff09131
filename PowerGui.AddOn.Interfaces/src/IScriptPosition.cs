namespace PowerGui.AddOn.Interfaces
{
    /// <summary>
    /// Script position defines a line:column:offset tupple.
    /// This information can be useful when locating a cause of an error in certain
    /// PowerShell parsing exceptions.
    /// </summary>
    public interface IScriptPosition
    {
        /// <summary>
        /// Name of the script file.
        /// </summary>
        string FileName { get; }

        /// <summary>
        /// Line number in the Script at which the offset occured.
        /// </summary>
        int Line { get; }

        /// <summary>
        /// Relative column in that specified line at which the offset occured.
        /// </summary>
        int Column { get; }

        /// <summary>
        /// Absolute distance from the beginning of the line at which the offset occured.
        /// </summary>
        int Offset { get; }
    }
}
