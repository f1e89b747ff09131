/*
 * Copies the details of a failed script from the debugger's failure event into a read-only report
 * for add-ons: the file, whether the error stopped execution, the line and column, the message,
 * the source and the stack trace. The internal constructor reads the event's values once, and the
 * private setters keep them unchanged after that.
 */
using PowerGui.AddOn.Interfaces;
using Quest.PowerGUI.ScriptEditor.Shared;

namespace PowerGui.AddOn.Impl
{
    /// <summary>
    /// The error report of a failed script, taken from the debugger's failure event.
    /// </summary>
    public class PipelineStateInfo : IPipelineStateInfo
    {
        internal PipelineStateInfo(PipelineStateInfoEventArgs e)
        {
            ScriptFileName = e.FileName;
            StopExecutionError = e.IsTerminating;
            LineNumber = e.Line;
            OffsetInLine = e.Column;
            Message = e.Message;
            Source = e.Source;
            StackTrace = e.StackTrace;
        }

        public string ScriptFileName { get; private set; }
        public bool StopExecutionError { get; private set; }
        public int LineNumber { get; private set; }
        public int OffsetInLine { get; private set; }
        public string Message { get; private set; }
        public string Source { get; private set; }
        public string StackTrace { get; private set; }
    }
}
