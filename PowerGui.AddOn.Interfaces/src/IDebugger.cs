using System;
using System.Management.Automation;
using System.Management.Automation.Runspaces;

namespace PowerGui.AddOn.Interfaces
{
    /// <summary>
    /// The PowerShell debugger of the editor: runs scripts and reports what they do.
    /// </summary>
    public interface IDebugger
    {
        /// <summary>
        /// Editor whose script Execute and ExecuteNoDebug run.
        /// </summary>
        IScriptEditor CurrentEditor { get; set; }

        /// <summary>
        /// Runs the current editor's script with debugging.
        /// </summary>
        void Execute();

        /// <summary>
        /// Runs the current editor's script without debugging.
        /// </summary>
        void ExecuteNoDebug();

        /// <summary>
        /// Runs a script file with debugging.
        /// </summary>
        void Execute(string fileName);

        /// <summary>
        /// Runs the text of a script with debugging.
        /// </summary>
        void ExecuteText(string script);

        /// <summary>
        /// Suspends a running debug session at the next line.
        /// </summary>
        void Break();

        /// <summary>
        /// Ends the running script.
        /// </summary>
        void Stop();

        /// <summary>
        /// Sets a variable that the next scripts see.
        /// </summary>
        void SetVariable(string name, object obj);

        /// <summary>
        /// Runspace the scripts run in.
        /// </summary>
        Runspace Runspace { get; }

        event EventHandler ScriptStarted;
        event EventHandler ScriptCompleted;
        event EventHandler<EventArgs<IPipelineStateInfo>> ScriptFailed;
        event EventHandler<EventArgs<IScriptPosition>> ScriptSuspended;
        event EventHandler ScriptResumed;
        event EventHandler<EventArgs<IScriptEditor, bool>> ActivateEditor;
        event EventHandler<EventArgs<string>> Write;
        event EventHandler<EventArgs<string>> WriteWarning;
        event EventHandler<EventArgs<string>> WriteError;
        event EventHandler<EventArgs<string>> WriteVerbose;
        event EventHandler<EventArgs<string>> WriteDebug;
        event EventHandler<EventArgs<ProgressRecord>> WriteProgress;
    }
}
