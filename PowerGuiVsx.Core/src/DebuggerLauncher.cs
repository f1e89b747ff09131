#region Using Directives

using System;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using PowerGui.AddOn.Impl;
using PowerGuiVsx.Interfaces;

#endregion

namespace PowerGuiVsx.Core
{
    /// <summary>
    /// Exported through MEF so callers obtain the launcher with its imports already supplied.
    /// </summary>
    [Export(typeof(IDebuggerLauncher))]
    internal class DebuggerLauncher : IDebuggerLauncher
    {
        #region Imports

        //The [Import] attribute tells MEF which properties it has to supply.
        [Import]
        public PowerShellDebugger Debugger { get; set; }
        [Import]
        internal ConfigLoader ConfigLoader { get; set; }
        #endregion

        #region Implementation of IDebuggerLauncher

        /// <summary>
        /// Launches the debugger for the script open in the current editor.
        /// </summary>
        /// <param name="shell">Pointer to the the IVsUIShell object.</param>
        /// <param name="debugger">Pointer to the the IVsDebugger object.</param>
        /// <param name="factory">Pointer to the DebugEventManager object.</param>
        /// <param name="launchFlags">Launch flags.</param>
        public void LaunchDebugger(IVsUIShell shell, IVsDebugger debugger, IEditorFactory factory, int launchFlags)
        {
            //Sanity check
            if (shell == null)
                throw new ArgumentNullException("shell");
            if (debugger == null)
                throw new ArgumentNullException("debugger");
            if (factory == null)
                throw new ArgumentNullException("factory");

            VsDebugTargetInfo info = new VsDebugTargetInfo();
            // cbSize must hold the marshaled size of the struct, not the managed size, or the
            // debugger rejects or misreads the target info.
            info.cbSize = (uint)Marshal.SizeOf(info);
            info.dlo = DEBUG_LAUNCH_OPERATION.DLO_CreateProcess; //We are using launch
            info.bstrExe = Debugger.CurrentEditor.FileName;
            info.bstrCurDir = Path.GetDirectoryName(info.bstrExe);
            info.bstrArg = null; // no command line parameters
            info.bstrRemoteMachine = null; // debug locally
            info.fSendStdoutToOutputWindow = 0; // Let stdout stay with the application.
            // clsidCustom selects the custom debug engine that will run the script instead of a
            // native process launch.
            info.clsidCustom = new Guid("{43ACAB74-8226-4920-B489-BFCF05372437}");
            info.grfLaunch = (uint)launchFlags;

            // The unmanaged copy is what LaunchDebugTargets reads; it must be freed on every path,
            // hence the frees in both the failure branch and the finally block.
            IntPtr ptr = Marshal.AllocCoTaskMem((int)info.cbSize);
            Marshal.StructureToPtr(info, ptr, false);

            //Create the event that handles debug events
            DebugEventManager manager = new DebugEventManager(factory, ConfigLoader, Debugger);
            // If the callback cannot be registered, nothing is launched, because debug events
            // would have no handler.
            if (debugger.AdviseDebugEventCallback(manager) != VSConstants.S_OK)
            {
                Trace.WriteLine("Failed to advise the UI of debug events.");
                if (ptr != IntPtr.Zero)
                {
                    Marshal.DestroyStructure(ptr, typeof(VsDebugTargetInfo));
                    Marshal.FreeCoTaskMem(ptr);
                }
            }
            else
            {
                try
                {
                    Guid debuggerGuid = new Guid("0EEBAE13-3B2B-434D-BDAA-9A16A84AAA8B");
                    // The breakpoint is set before launching so the session stops in the script as
                    // soon as it starts.
                    debugger.InsertBreakpointByName(ref debuggerGuid, "Script"); //Debug me!
                    // The count of 1 must match the single VsDebugTargetInfo structure written at
                    // ptr.
                    debugger.LaunchDebugTargets(1, ptr);//Start debugging!
                    string strError;
                    // A failed launch may only report its reason through the shell's error info,
                    // so it is read and logged here.
                    shell.GetErrorInfo(out strError);
                    if (!string.IsNullOrWhiteSpace(strError))
                    {
                        Trace.WriteLine("Error:" + strError);
                    }
                }
                finally
                {
                    if (ptr != IntPtr.Zero)
                    {
                        Marshal.DestroyStructure(ptr, typeof(VsDebugTargetInfo));
                        Marshal.FreeCoTaskMem(ptr);
                    }
                }
            }
        }

        #endregion
    }
}
