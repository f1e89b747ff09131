// The IDE's part of the example: registers and loads the package through the stand-in IDE, shows
// the editor of the script named on the command line with an output pane and a command box, and
// calls the package's API on the IDE's keys.
using System;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Threading;
using System.Windows.Forms;
using Microsoft.VisualStudio.Shell.Interop;
using PowerGui.AddOn.Interfaces;
using PowerGUIVsx;
using PowerGuiVsx.Core;
using PowerGuiVsx.Interfaces;
using PowerGuiVsx.Module;
using VisualStudio;

namespace PowerGuiVsx.Example
{
    public static class Program
    {
        public const string RegistryRoot = @"Software\Microsoft\VisualStudio\10.0";

        /// <summary>
        /// Starts the stand-in IDE with its default key bindings, registers the package and has
        /// the IDE load it; the program runs in the output folder, which holds the installation.
        /// </summary>
        public static Ide StartIde(out IServiceProvider package)
        {
            // Relative paths then resolve against the output folder, including the settings file
            // that ConfigLoader reads when no install path is set.
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
            var ide = new Ide(RegistryRoot);
            // VisualStudioCommandKeyMappings strips "Global::" and parses "F9", so
            // ToggleBreakpoint reads Keys.F9 from this binding.
            ide.CommandBindings["Debug.ToggleBreakpoint"] = new object[] { "Global::F9" };
            ide.Register(typeof(PowerGUIVsxPackage));
            Guid guid = typeof(PowerGUIVsxPackage).GUID;
            IVsPackage loaded;
            ide.Shell.LoadPackage(ref guid, out loaded);
            package = (IServiceProvider)loaded;
            // If the package did not load, the caller gets a null IDE along with the null package.
            return package == null ? null : ide;
        }

        /// <summary>
        /// Windows Forms needs a single-threaded apartment on the UI thread.
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            // The path is made absolute before StartIde changes the current directory, so a
            // relative argument resolves against the folder the program was started in.
            string script = args.Length > 0 ? Path.GetFullPath(args[0]) : null;
            IServiceProvider package;
            Ide ide = StartIde(out package);
            Application.Run(new MainForm(ide, package, script));
        }
    }

    public class MainForm : Form
    {
        private readonly Ide _ide;
        private readonly IServiceProvider _package;
        private readonly IPowerGui _powerGui;
        private readonly IScriptEditor _editor;
        private readonly TextBox _output = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill };
        private readonly TextBox _command = new TextBox { Dock = DockStyle.Bottom };

        public MainForm(Ide ide, IServiceProvider package, string script)
        {
            _ide = ide;
            _package = package;
            _powerGui = (IPowerGui)package.GetService(typeof(IPowerGui));
            // Without a script the editor is untitled, and the window title then shows "Untitled"
            // for its null file name.
            _editor = script == null ? _powerGui.CreateEditorInstance() : _powerGui.CreateEditorInstance(script);
            Text = "PowerGuiVsx - " + (_editor.FileName ?? "Untitled");
            Width = 900;
            Height = 700;
            // KeyPreview lets OnKeyDown see the keys before the focused editor control does.
            KeyPreview = true;

            var split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, SplitterDistance = 420 };
            split.Panel1.Controls.Add(_editor.EditorControl);
            split.Panel2.Controls.Add(_output);
            split.Panel2.Controls.Add(_command);
            Controls.Add(split);
            Controls.Add(new Label
            {
                Dock = DockStyle.Top,
                Text = "F5 run, Ctrl+F5 run without debugging, Shift+F5 stop, Ctrl+Alt+B break, F6 continue, F9 breakpoint, Alt+F5 IDE debugger, Ctrl+S save, Ctrl+P print; type a command below"
            });
            _command.KeyDown += RunCommand;
            Shown += (s, e) => _editor.EditorControl.Focus();

            IDebugger debugger = _powerGui.Debugger;
            // Scripts started with F5 run on pool threads, so these handlers can fire off the UI
            // thread; Show takes care of that.
            debugger.ScriptStarted += (s, e) => Show("Started", _editor.FileName);
            debugger.ScriptCompleted += (s, e) => Show("Completed", string.Empty);
            debugger.ScriptResumed += (s, e) => Show("Resumed", string.Empty);
            debugger.ScriptSuspended += (s, e) => Show("Suspended", e.Value.FileName + ":" + e.Value.Line + ":" + e.Value.Column);
            debugger.ScriptFailed += (s, e) => Show("Failed", e.Value.ScriptFileName + ":" + e.Value.LineNumber + ":" + e.Value.OffsetInLine + " " + e.Value.Message);
            debugger.Write += (s, e) => Show("Output", e.Value);
            debugger.WriteWarning += (s, e) => Show("Warning", e.Value);
            debugger.WriteError += (s, e) => Show("Error", e.Value);
            debugger.WriteVerbose += (s, e) => Show("Verbose", e.Value);
            debugger.WriteDebug += (s, e) => Show("Debug", e.Value);
            debugger.WriteProgress += (s, e) => Show("Progress", e.Value.ActivityId + " " + e.Value.Activity + ": " + e.Value.StatusDescription);
        }

        private void Show(string kind, string text)
        {
            // BeginInvoke queues the append on the UI thread, so debugger events raised on other
            // threads can write to the text box.
            BeginInvoke((Action)(() => _output.AppendText("[" + kind + "] " + text + Environment.NewLine)));
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            IDebugger debugger = _powerGui.Debugger;
            switch (e.KeyData)
            {
                // Running on the thread pool keeps the UI thread free while the script runs, so
                // Stop and Break still get their keys.
                case Keys.F5: ThreadPool.QueueUserWorkItem(_ => debugger.Execute()); break;
                case Keys.Control | Keys.F5: ThreadPool.QueueUserWorkItem(_ => debugger.ExecuteNoDebug()); break;
                case Keys.Shift | Keys.F5: debugger.Stop(); break;
                case Keys.Control | Keys.Alt | Keys.B: debugger.Break(); break;
                // IDebugger has no continue member, so ContinueDebug is reached through the
                // concrete debugger's Debugger property.
                case Keys.F6: ((PowerShellDebugger)debugger).Debugger.ContinueDebug(); break;
                case Keys.Alt | Keys.F5:
                    var launcher = (IDebuggerLauncher)_package.GetService(typeof(IDebuggerLauncher));
                    // The IPowerGui object is passed as the editor factory. The launcher targets
                    // Debugger.CurrentEditor.FileName, and once the program is created its
                    // DebugEventManager runs that file.
                    launcher.LaunchDebugger(_ide.UIShell, _ide.Debugger, (IEditorFactory)_powerGui, 0);
                    break;
                case Keys.Control | Keys.S: _editor.SaveFile(); break;
                case Keys.Control | Keys.P: _editor.ShowPrintDialog(); break;
                // Unmapped keys go on to the base class and stay unhandled, so the editor still
                // receives them.
                default: base.OnKeyDown(e); return;
            }
            // Marking the key handled keeps the editor from also acting on it.
            e.Handled = true;
        }

        private void RunCommand(object sender, KeyEventArgs e)
        {
            if (e.KeyCode != Keys.Enter) return;
            // This keeps the Enter from reaching the single-line text box.
            e.SuppressKeyPress = true;
            // A new pipeline per command means Output, Verbose and Errors hold only this command's
            // results.
            var pipeline = new Pipeline();
            pipeline.Import(typeof(GetVsPackageCommand).Assembly);
            pipeline.Invoke(_command.Text);
            Show("Command", _command.Text);
            foreach (object item in pipeline.Output)
                Show("Output", string.Join(", ", item.GetType().GetProperties().Select(p => p.Name + "=" + p.GetValue(item))));
            pipeline.Verbose.ForEach(v => Show("Verbose", v));
            pipeline.Errors.ForEach(r => Show("Error", r.ToString()));
        }
    }
}
