using System;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Debugger.Interop;
using PowerGuiVsx.Interfaces;

namespace PowerGuiVsx.Core
{
    /// <summary>
    /// Receives the IDE's debug events for a launched script and runs the script when its program
    /// is created.
    /// </summary>
    internal class DebugEventManager : IDebugEventCallback2
    {
        private readonly PowerShellDebugger _debugger;

        public DebugEventManager(IEditorFactory factory, ConfigLoader configLoader, PowerShellDebugger debugger)
        {
            _debugger = debugger;
        }

        public int Event(IDebugEngine2 pEngine, IDebugProcess2 pProcess, IDebugProgram2 pProgram, IDebugThread2 pThread,
            IDebugEvent2 pEvent, ref Guid riidEvent, uint dwAttrib)
        {
            if (riidEvent == typeof(IDebugProgramCreateEvent2).GUID)
                _debugger.Execute(_debugger.CurrentEditor.FileName);
            return VSConstants.S_OK;
        }
    }
}
