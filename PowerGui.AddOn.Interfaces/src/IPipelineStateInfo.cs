namespace PowerGui.AddOn.Interfaces
{
    /// <summary>
    /// Script error report thrown within an actual powershell script that has generated an error of some kind.
    /// </summary>
    public interface IPipelineStateInfo
    {
        /// <summary>
        /// Name of the PowerShell script file that generated the error.
        /// </summary>
        string ScriptFileName { get; }
        
        /// <summary>
        /// Determines if the error stops the execution of further statement the cause of the error.
        /// </summary>
        bool StopExecutionError { get; }
        
        /// <summary>
        /// Line number in the PowerShell script file that has caused the error.
        /// </summary>
        int LineNumber { get;  }
        
        /// <summary>
        /// Offset in the specified line of the PowerShell script that has caused the error.
        /// </summary>
        int OffsetInLine { get; }
        
        /// <summary>
        /// Detailed message of the powershell error.
        /// </summary>
        string Message { get; }
        
        /// <summary>
        /// Source of the PowerShell error.
        /// </summary>
        string Source { get; }
        
        /// <summary>
        /// Gets the stack trace for the error.
        /// </summary>
        string StackTrace { get; }
    }
}
