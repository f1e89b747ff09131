namespace PowerGui.AddOn.Impl
{
    using System;
    using System.Diagnostics;
    using System.ComponentModel.Composition;
    using System.Linq;
    
    using log4net;
    using Quest.PowerGUI.ScriptEditor.Shared;
    using Quest.PowerGUI.ScriptEditor.Shared.Debugger;
    using global::PowerGui.AddOn.Interfaces;
    using PowerGuiVsx.Core;
    using PowerGuiVsx.Interfaces;
    using Properties = PowerGuiVsx.Core.Properties;
    
    using System.Collections.Generic;
    using System.Windows.Forms;

    [PartCreationPolicy(CreationPolicy.Shared)]
    [Export(typeof(IPowerGui))]
    public class PowerGui : IPowerGui, IEditorFactory
    {
        #region fields

        private static readonly log4net.ILog Log = 
            log4net.LogManager.GetLogger(typeof(PowerGui));

        private static readonly object Locker = new object();

        private readonly List<PsControlWrapper> _syntaxEditors;
        private bool _isInstalled;
        private string _installPath;
        private static bool initialized;

        #endregion

        #region ctor

        public PowerGui()
        {
            _syntaxEditors = new List<PsControlWrapper>();
        }

        #endregion

        #region IPowerGui implementation

        [Import]
        internal PowerShellDebugger InternalDebugger { get; set; }

        [Import]
        internal ConfigLoader ConfigLoader { get; set; } 

        public Version SupportedVersion
        {
            get { return Version.Parse(Properties.Resources.SupportedVersion); }
        }

        public void Initialize()
        {
            // Unlocked fast path; the flag is set only after setup completes under the lock, so a
            // second caller racing past this check waits on Locker and then finds it set. The flag
            // is static while the instance is Shared, so initialization happens once per process.
            if (initialized)
                return;

            lock (Locker)
            {
                if (initialized)
                    return;

                try
                {
                    // If the installation cannot be found, the exception is swallowed: Installed
                    // stays false, InstallPath stays null, and settings and debugger hooks are
                    // still set up.
                    InstallPath = PowerGuiAssemblyLoader.InstallPath;
                    Installed = true;
                }
                catch (PowerGuiInstallationException)
                {
                }

                //Load settings
                ConfigLoader.LoadSettings();

                // Subscribed once, so the debugger can ask for the editor showing the file it is
                // stepping into.
                InternalDebugger.Debugger.SwitchTabForDebugger += Debugger_SwitchTabForDebugger;

                initialized = true;
            }
        }

        private PSSyntaxEditorControl Debugger_SwitchTabForDebugger(SelectFileArgs arg)
        {
            try
            {
                lock (Locker)
                {
                    // Filenames are compared case-insensitively; if two editors hold the same
                    // file, the first one added wins.
                    PsControlWrapper match = _syntaxEditors.FirstOrDefault(
                           editor => String.Equals(editor.Document.Filename, arg.FileName, StringComparison.CurrentCultureIgnoreCase));

                    if (match == null)
                        throw new Exception("Syntax editor hasn't been created");

                    return match;
                }
            }
            catch (Exception ex)
            {
                // Returning null tells the debugger no editor was found; the user sees the error
                // instead of an exception escaping into the debugger.
                Log.Error(ex.Message, ex);
                MessageBox.Show(ex.Message, "Error occurred", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return null;
            }
        }


        [Import(AllowDefault = true)]
        public Lazy<IConsole> Console { get; internal set; }

        public IScriptEditor CreateEditorInstance()
        {
            var scriptEditor = new PsControlWrapper(this, InternalDebugger);

            // So that we can remove it from the collection when disposed
            scriptEditor.Disposed += EditorDisposed;
            // The list is shared with the debugger callback and dispose handler, which may run on
            // other threads.
            lock (Locker)
            {
                _syntaxEditors.Add(scriptEditor);    
            }
            
            return scriptEditor;
        }

        public IScriptEditor CreateEditorInstance(string filename)
        {
            var scriptEditor = new PsControlWrapper(this, InternalDebugger);

            // So that we can remove it from the collection when disposed
            scriptEditor.Disposed += EditorDisposed;
            lock (Locker)
            {
                _syntaxEditors.Add(scriptEditor);
            }

            // The editor is registered before loading; if LoadFile throws, it is disposed, which
            // removes it from the list again.
            try
            {
                scriptEditor.LoadFile(filename);
            }
            catch
            {
                scriptEditor.Dispose();
                throw;
            }
            return scriptEditor;
        }

        public IEnumerable<IScriptEditor> Editors
        {
            // A copy taken under the lock, so it can be enumerated while editors are created or
            // disposed.
            get { lock (Locker) return _syntaxEditors.ToList(); }
        }

        public bool Installed
        {
            get { return _isInstalled; }
            private set { _isInstalled = value; }
        }

        public string InstallPath
        {
            get { return _installPath; }
            private set { _installPath = value; }
        }

        public IDebugger Debugger
        {
            get { return InternalDebugger; }
        }

        private void EditorDisposed(object sender, EventArgs e)
        {
            lock (Locker)
            {
                // The is-check keeps unrelated Disposed senders from touching the list.
                if (sender is PsControlWrapper)
                {
                    _syntaxEditors.Remove(sender as PsControlWrapper);
                }
            }          
        }

        #endregion
    }
}
