/*
 * Wraps a lazily created DebuggerManager and offers it to Visual Studio as one shared MEF part
 * under three contracts. Callers start scripts through the Execute methods, which block on an
 * auto-reset event until the previous run has completed. OnScriptCompleted sets that event again.
 * Manager events are turned into this class's own events, and host write callbacks are routed by
 * write type to the Write* events. When a run completes, UpdateSettings stores the loaded snapins
 * and modules in the console settings, saves them and re-imports commands before raising
 * ScriptCompleted. LaunchDebugger passes the current editor's file to the Visual Studio debugger.
 */
using System;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using Quest.PowerGUI.ScriptEditor.Shared;
using Quest.PowerGUI.ScriptEditor.Shared.Debugger;
using PowerGui.AddOn.Interfaces;
using PowerGui.AddOn.Impl;
using EventArgs = System.EventArgs;
using SEPosition = Quest.PowerGUI.ScriptEditor.Shared.SEPosition;
using PowerGuiVsx.Interfaces;
using Microsoft.VisualStudio.TextManager.Interop;
using System.Collections.Generic;
using IDebugger = PowerGui.AddOn.Interfaces.IDebugger;

namespace PowerGuiVsx.Core
{
    /// <summary>
    /// With a Shared creation policy the container builds a single instance, and all three exported
    /// contracts resolve to that same object.
    /// </summary>
    [Export(typeof(PowerShellDebugger))]
    [Export(typeof(IPowerGuiDebugger))]
    [Export(typeof(IDebugger))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public class PowerShellDebugger : IPowerGuiDebugger, IDebuggerUserSettings, IDebugger
    {
        /// <summary>
        /// Stays null until the Debugger getter first runs; all later access goes through that
        /// getter.
        /// </summary>
        private DebuggerManager _manager;
        /// <summary>
        /// Starts signaled so the first run does not block. As an auto-reset event, each WaitOne
        /// consumes the signal, so the next caller blocks until OnScriptCompleted calls Set.
        /// </summary>
        private AutoResetEvent _debugWait = new AutoResetEvent(true);

        /// <summary>
        /// Signature checks are ignored and breaking is on by default; the other settings flags
        /// start as false.
        /// </summary>
        public PowerShellDebugger()
        {
            IsIgnoreSignature = true;
            UseBreaking = true;
        }

        public DebuggerManager Debugger
        {
            get
            {
                // On first access the manager is built from the imported ConfigLoader, registered
                // on the static PSHost, and its events are wired up. ScriptCompleted is routed to
                // UpdateSettings, which ends by raising this class's own ScriptCompleted.
                if (_manager == null)
                {
                    _manager = new DebuggerManager(ConfigLoader.SettingsManager, this);
                    DebuggerManager.PSHost.DebuggerManager = _manager;
                    _manager.ScriptCompleted += UpdateSettings;
                    _manager.ScriptFailed += ManagerScriptFailed;
                    _manager.ScriptSuspended += ManagerScriptSuspended;
                    _manager.ScriptResumed += ManagerScriptResumed;
                    _manager.ScriptStarted += ManagerScriptStarted;
                    _manager.HostCallBack += HostCallback;
                }
                return _manager;
            }
        }

        public IScriptEditor CurrentEditor
        {
            // The as-casts yield null for anything that is not a PsControlWrapper, so assigning
            // another IScriptEditor implementation stores null.
            get { return Debugger.CurrentPSControl as PsControlWrapper; }
            set { Debugger.CurrentPSControl = value as PsControlWrapper; }
        }

        public void SetVariable(string name, Object obj)
        {
            // Waits until any running script has completed. The UpdateSettings call below ends in
            // OnScriptCompleted, which sets the event again, so this wait is balanced.
            _debugWait.WaitOne();
            Debugger.Shell.Runspace.SessionStateProxy.SetVariable(name, obj);
            UpdateSettings(null, null);
        }

        /// <summary>
        /// Debug a PowerShell script (.ps1 file)
        /// </summary>
        public void LaunchDebugger(IVsUIShell shell, IVsDebugger debugger, IEditorFactory factory, int launchFlags)
        {
            if (shell == null)
                throw new ArgumentNullException("shell");
            if (debugger == null)
                throw new ArgumentNullException("debugger");
            if (factory == null)
                throw new ArgumentNullException("factory");

            // Describes a create-process launch of the current editor's file, with the file's
            // folder as working directory; for example, C:\scripts\a.ps1 runs in C:\scripts.
            // cbSize must hold the marshalled size of the structure.
            VsDebugTargetInfo info = new VsDebugTargetInfo();
            info.cbSize = (uint)Marshal.SizeOf(info);
            info.dlo = DEBUG_LAUNCH_OPERATION.DLO_CreateProcess;
            info.bstrExe = CurrentEditor.FileName;
            info.bstrCurDir = Path.GetDirectoryName(info.bstrExe);
            info.bstrArg = null;
            info.bstrRemoteMachine = null;
            info.fSendStdoutToOutputWindow = 0;
            info.clsidCustom = new Guid("{43ACAB74-8226-4920-B489-BFCF05372437}");
            // The caller's launch flags are passed through unchanged, reinterpreted as uint.
            info.grfLaunch = (uint)launchFlags;

            //Marshal the pointer 
            IntPtr pInfo = Marshal.AllocCoTaskMem((int)info.cbSize);
            // Copies the structure into unmanaged memory so LaunchDebugTargets can read it;
            // fDeleteOld is false because the block was just allocated and holds nothing to free.
            Marshal.StructureToPtr(info, pInfo, false);
            //Sign up the IVsDebugEventCallback instance
            var debugEventHandler = new DebugEventManager(factory, ConfigLoader, this);
            // If the callback cannot be advised, the unmanaged block is released and nothing is
            // launched. The failure is only traced; no exception reaches the caller.
            if (debugger.AdviseDebugEventCallback(debugEventHandler) != VSConstants.S_OK)
            {
                Trace.WriteLine("Failed to advise the UI of debug events.");
                if (pInfo != IntPtr.Zero)
                {
                    Marshal.DestroyStructure(pInfo, typeof(VsDebugTargetInfo));
                    Marshal.FreeCoTaskMem(pInfo);
                }
            }
            else
            {
                // The finally block runs DestroyStructure, which frees the marshalled strings, and
                // FreeCoTaskMem even when the launch throws.
                try
                {
                    //force invocation of InsertBreakpointValidate 
                    Guid breakpointTypeGuid = new Guid("0EEBAE13-3B2B-434D-BDAA-9A16A84AAA8B");
                    debugger.InsertBreakpointByName(ref breakpointTypeGuid, "Script");

                    //launch the debugger
                    debugger.LaunchDebugTargets(1, pInfo);

                    //verify error result
                    string errorTokenText;
                    // Reads the shell's pending error text after the launch; it is only written to
                    // the trace, not thrown.
                    shell.GetErrorInfo(out errorTokenText);

                    if (!string.IsNullOrWhiteSpace(errorTokenText))
                    {
                        Trace.WriteLine("Error:" + errorTokenText);
                    }
                }
                finally
                {
                    if (pInfo != IntPtr.Zero)
                    {
                        Marshal.DestroyStructure(pInfo, typeof(VsDebugTargetInfo));
                        Marshal.FreeCoTaskMem(pInfo);
                    }
                }
            }
        }

        public bool DebugInNewRunspace { get; set; }
        public bool IsIgnoreSignature { get; set; }
        /// <summary>
        /// Load profiles on run
        /// </summary>
        public bool LoadProfiles { get; set; }
        /// <summary>
        /// Runspace: STA/MTA mode
        /// </summary>
        public bool STAMode { get; set; }
        public bool UseBreaking { get; set; }

        private void ManagerScriptStarted(object sender, EventArgs e)
        {
            OnScriptStarted();
        }

        private void ManagerScriptResumed(object sender, Quest.PowerGUI.TypedEventArgs<SEPosition> e)
        {
            OnScriptResumed();
        }

        private void ManagerScriptSuspended(object sender, Quest.PowerGUI.TypedEventArgs<SEPosition> e)
        {
            OnScriptSuspended(new ScriptPosition(e.Value));
        }

        private void ManagerScriptFailed(object sender, PipelineStateInfoEventArgs e)
        {
            OnScriptFailed(new PipelineStateInfo(e));
        }

        /// <summary>
        /// Public, and also called by SetVariable with null arguments. The settings work is skipped
        /// when no shell exists, but ScriptCompleted is always raised, so _debugWait is always
        /// released.
        /// </summary>
        public void UpdateSettings(object sender, EventArgs e)
        {
            if (Debugger.Shell != null)
            {
                Quest.PowerGUI.Engine.Shell.ScriptParameters parameters = new Quest.PowerGUI.Engine.Shell.ScriptParameters();
                parameters.NewThread = false;
                parameters.Nested = false;
                // Queries the modules and snapins present in the shell; both flags in parameters
                // are false.
                ICollection<Quest.PowerGUI.SnapinInfo> cmdlets = Debugger.Shell.GetModulesSnapins(false, parameters);

                // The lock serializes writes to the static console settings object, since
                // completion events may arrive on different threads.
                lock (locker)
                {
                    // Every entry is recorded as loaded, while the next line stores only the
                    // module entries as additional snapins.
                    Quest.PowerGUI.ConfigUtils.PutLoadedSnapins(Quest.PowerGUI.SettingsManager.ConsoleSettings.Settings, cmdlets);

                    Quest.PowerGUI.ConfigUtils.PutAdditionalSnapins(Quest.PowerGUI.SettingsManager.ConsoleSettings.Settings, cmdlets.Where(x => x.Type == Quest.PowerGUI.SnapinType.Module));
                    Quest.PowerGUI.SettingsManager.ConsoleSettings.Settings.SavePart(Quest.PowerGUI.SettingsManager.ID_SHELLPART);
                    
                    // Command import and IntelliSense provider setup follow the save, so they see
                    // the freshly stored snapin lists.
                    Quest.PowerGUI.Engine.Shell.CmdLetImporter.ImportCommands(Debugger.Shell, Quest.PowerGUI.SettingsManager.ConsoleSettings.Settings, false);
                    
                    PSSyntaxEditorControl.InitializeProviderISense(Debugger.Shell, Debugger );
                }
            }

            OnScriptCompleted();
        }

        private void HostCallback(object sender, Quest.PowerGUI.Engine.Shell.Host.HostCallbackParameter param)
        {
            // Only Write callbacks are acted on; the other listed types and any unlisted type are
            // ignored.
            switch (param.Type)
            {
                case Quest.PowerGUI.Engine.Shell.Host.HostCallbackParameterTypeEnum.Write:
                    HostWriteCallback((Quest.PowerGUI.Engine.Shell.Host.HostWriteCallbackParameter)param);
                    break;
                case Quest.PowerGUI.Engine.Shell.Host.HostCallbackParameterTypeEnum.SetShellDebug:
                    break;
                case Quest.PowerGUI.Engine.Shell.Host.HostCallbackParameterTypeEnum.CmdletAdded:
                    break;
                case Quest.PowerGUI.Engine.Shell.Host.HostCallbackParameterTypeEnum.NewSnapin:
                    break;
                case Quest.PowerGUI.Engine.Shell.Host.HostCallbackParameterTypeEnum.RemovedSnapin:
                    break;
                case Quest.PowerGUI.Engine.Shell.Host.HostCallbackParameterTypeEnum.TabExpansion:
                    break;
            }
        }

        private void HostWriteCallback(Quest.PowerGUI.Engine.Shell.Host.HostWriteCallbackParameter param)
        {
            // A null here arises when the callback carries a Write type with a null parameter; the
            // cast in HostCallback passes null through.
            if (param == null)
                throw new ArgumentNullException();

            // Each write type is mapped to one event. A type with no case is silently dropped.
            switch (param.WriteType)
            {
                case Quest.PowerGUI.Engine.Shell.Host.HostWriteTypeEnum.Normal:
                case Quest.PowerGUI.Engine.Shell.Host.HostWriteTypeEnum.Output:
                    OnWrite(param.Message);
                    break;
                case Quest.PowerGUI.Engine.Shell.Host.HostWriteTypeEnum.Verbose:
                case Quest.PowerGUI.Engine.Shell.Host.HostWriteTypeEnum.Progress:
                    OnWrite(param.Message);
                    break;
                case Quest.PowerGUI.Engine.Shell.Host.HostWriteTypeEnum.Debug:
                    OnWriteDebug(param.Message);
                    break;
                case Quest.PowerGUI.Engine.Shell.Host.HostWriteTypeEnum.Error:
                    OnWriteError(param.Message);
                    break;
                case Quest.PowerGUI.Engine.Shell.Host.HostWriteTypeEnum.Warning:
                    OnWriteWarning(param.Message);
                    break;
                case Quest.PowerGUI.Engine.Shell.Host.HostWriteTypeEnum.WriteProgress:
                    OnWriteWarning(param.Message);
                    break;
                case Quest.PowerGUI.Engine.Shell.Host.HostWriteTypeEnum.Record:

                    // Builds a PowerShell ProgressRecord from the host record's activity id,
                    // activity text and status description.
                    ProgressRecord record = new ProgressRecord(param.Record.ActivityId, param.Record.Activity, param.Record.StatusDescription);
                    OnWriteProgress(record);
                    break;
            }
        }

        /// <summary>
        /// Filled in by MEF composition. The Debugger getter reads its SettingsManager and
        /// LaunchDebugger hands it to DebugEventManager, so neither may run before composition.
        /// </summary>
        [Import]
        internal ConfigLoader ConfigLoader { get; set; }

        /// <summary>
        /// Runs the current control's file in debug mode. The wait is released only when the
        /// manager reports completion through UpdateSettings.
        /// </summary>
        public void Execute()
        {
            _debugWait.WaitOne();
            var provider = new ScriptProvider {ScriptName = Debugger.CurrentPSControl.Filename};
            Debugger.Execute(provider, RunScriptMode.Debug);
        }

        public void ExecuteNoDebug()
        {
            _debugWait.WaitOne();
            var provider = new ScriptProvider { ScriptName = Debugger.CurrentPSControl.Filename };
            Debugger.Execute(provider, RunScriptMode.Normal);
        }

        public void Execute(string fileName)
        {
            _debugWait.WaitOne();
            var provider = new ScriptProvider { ScriptName = fileName };
            Debugger.Execute(provider, RunScriptMode.Debug);
        }

        /// <summary>
        /// Runs the given script text instead of a file, still in debug mode, under the same
        /// one-run-at-a-time wait.
        /// </summary>
        public void ExecuteText(string script)
        {
            _debugWait.WaitOne();
            var provider = new ScriptProvider { Script = script };
            Debugger.Execute(provider, RunScriptMode.Debug);
        }

        public void Break()
        {
            // Breaking requires debugging to be enabled and a script to be running; otherwise the
            // call does nothing.
            if (Debugger.DebugEnabled && Debugger.State == Quest.PowerGUI.Engine.Shell.ShellExecutingState.Running)
            {
                Debugger.BreakDebug();
            }
        }

        public void Stop()
        {
            // Unlike Break, stopping only checks that a script is running, so it also applies to
            // runs started without debugging.
            if (Debugger.State == Quest.PowerGUI.Engine.Shell.ShellExecutingState.Running)
            {
                Debugger.StopDebug();
            }
        }

        /// <summary>
        /// Static, so the lock covers the shared console settings no matter which instance holds
        /// it.
        /// </summary>
        static object locker = new object();

        public event EventHandler ScriptStarted;

        public event EventHandler ScriptCompleted;

        public event EventHandler<EventArgs<IPipelineStateInfo>> ScriptFailed;

        public event EventHandler<EventArgs<IScriptPosition>> ScriptSuspended;

        public event EventHandler ScriptResumed;

        public event EventHandler<EventArgs<IScriptEditor, bool>> ActivateEditor;

        public event EventHandler<EventArgs<string>> Write;

        public event EventHandler<EventArgs<string>> WriteWarning;

        public event EventHandler<EventArgs<string>> WriteError;

        public event EventHandler<EventArgs<string>> WriteVerbose;

        public event EventHandler<EventArgs<string>> WriteDebug;

        public event EventHandler<EventArgs<ProgressRecord>> WriteProgress;

        public System.Management.Automation.Runspaces.Runspace Runspace 
        {
            get
            {
                // Reading this property creates the manager if needed. It throws
                // NullReferenceException when the manager has no shell yet.
                return Debugger.Shell.Runspace;
            }
        }

        private void OnScriptStarted()
        {
            // The handler is copied to a local so an unsubscribe on another thread between the
            // null check and the call cannot cause a null invocation.
            EventHandler h = ScriptStarted;
            if (h != null) h(this, new EventArgs());
        }

        private void OnScriptCompleted()
        {
            // The event is set before handlers run, so a ScriptCompleted handler that starts
            // another script does not block on its own WaitOne.
            _debugWait.Set();
            EventHandler h = ScriptCompleted;
            if (h != null) h(this, new EventArgs());
        }

        private void OnScriptResumed()
        {
            EventHandler h = ScriptResumed;
            if (h != null) h(this, new EventArgs());
        }

        private void OnActivateEditor(IScriptEditor editor, bool isNew)
        {
            EventHandler<EventArgs<IScriptEditor, bool>> h = ActivateEditor;
            if (h != null) h(this, new EventArgs<IScriptEditor, bool>(editor, isNew));
        }

        private void OnWrite(string message)
        {
            EventHandler<EventArgs<string>> h = Write;
            if (h != null) h(this, new EventArgs<string>(message));
        }

        private void OnWriteWarning(string message)
        {
            EventHandler<EventArgs<string>> h = WriteWarning;
            if (h != null) h(this, new EventArgs<string>(message));
        }

        private void OnWriteVerbose(string message)
        {
            EventHandler<EventArgs<string>> h = WriteVerbose;
            if (h != null) h(this, new EventArgs<string>(message));
        }

        private void OnWriteDebug(string message)
        {
            EventHandler<EventArgs<string>> h = WriteDebug;
            if (h != null) h(this, new EventArgs<string>(message));
        }

        private void OnWriteError(string message)
        {
            EventHandler<EventArgs<string>> h = WriteError;
            if (h != null) h(this, new EventArgs<string>(message));
        }

        private void OnWriteProgress(ProgressRecord message)
        {
            EventHandler<EventArgs<ProgressRecord>> h = WriteProgress;
            if (h != null) h(this, new EventArgs<ProgressRecord>(message));
        }

        private void OnScriptFailed(IPipelineStateInfo stateInfo)
        {
            EventHandler<EventArgs<IPipelineStateInfo>> h = ScriptFailed;
            if (h != null) h(this, new EventArgs<IPipelineStateInfo>(stateInfo));
        }

        private void OnScriptSuspended(IScriptPosition position)
        {
            // The position has already been wrapped from the manager's SEPosition by
            // ManagerScriptSuspended.
            EventHandler<EventArgs<IScriptPosition>> h = ScriptSuspended;
            if (h != null) h(this, new EventArgs<IScriptPosition>(position));
        }
    }
}
