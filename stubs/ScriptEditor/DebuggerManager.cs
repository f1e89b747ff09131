// Stand-in for the editor program's PowerShell engine: runs each script in pwsh, the PowerShell
// tool on PATH, on a worker thread, passes on what the script writes, suspends at breakpoints
// through pwsh's own breakpoints, and keeps the settings with the modules that runs load.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Text;
using System.Threading;
using ActiproSoftware.SyntaxEditor;
using Quest.PowerGUI.Engine.Shell;
using Quest.PowerGUI.Engine.Shell.Host;
using Quest.PowerGUI.ScriptEditor.Shared;

namespace Quest.PowerGUI.ScriptEditor.Shared.Debugger
{
    public enum RunScriptMode
    {
        Normal,
        Debug
    }

    public interface IDebuggerUserSettings
    {
        bool UseBreaking { get; }
    }

    public class ScriptProvider
    {
        public string ScriptName { get; set; }
        public string Script { get; set; }
    }

    /// <summary>
    /// The host that scripts write to; it hands each write to the manager it points at.
    /// </summary>
    public class PSHost
    {
        public DebuggerManager DebuggerManager { get; set; }
    }

    public class DebuggerManager
    {
        private readonly IDebuggerUserSettings _userSettings;
        private readonly List<KeyValuePair<PSSyntaxEditorControl, Indicator>> _breakpoints = new List<KeyValuePair<PSSyntaxEditorControl, Indicator>>();
        private readonly string _breakFlag = Path.Combine(Path.GetTempPath(), "break-" + Guid.NewGuid().ToString("N"));
        private Process _process;
        private int _scriptProcessId;
        private SEPosition _position;

        public DebuggerManager(SettingsManager settingsManager, IDebuggerUserSettings userSettings)
        {
            _userSettings = userSettings;
            Shell = new ScriptShell();
            CmdLetImporter.ImportCommands(Shell, SettingsManager.ConsoleSettings.Settings, false);
        }

        public static PSHost PSHost { get; } = new PSHost();

        public ScriptShell Shell { get; private set; }
        public PSSyntaxEditorControl CurrentPSControl { get; set; }
        public ShellExecutingState State { get; private set; }
        public bool DebugEnabled { get; private set; }

        public event EventHandler ScriptStarted;
        public event EventHandler ScriptCompleted;
        public event EventHandler<PipelineStateInfoEventArgs> ScriptFailed;
        public event EventHandler<TypedEventArgs<SEPosition>> ScriptSuspended;
        public event EventHandler<TypedEventArgs<SEPosition>> ScriptResumed;
        public event EventHandler<HostCallbackParameter> HostCallBack;
        public event Func<SelectFileArgs, PSSyntaxEditorControl> SwitchTabForDebugger;

        /// <summary>
        /// File and line of each breakpoint set in an editor.
        /// </summary>
        public IEnumerable<KeyValuePair<string, int>> Breakpoints
        {
            get { return _breakpoints.Select(b => new KeyValuePair<string, int>(b.Key.Filename, b.Value.Line)); }
        }

        public void Execute(ScriptProvider provider, RunScriptMode mode)
        {
            string file = provider.ScriptName, textFile = null;
            if (file == null)
            {
                file = textFile = Path.Combine(Path.GetTempPath(), "script-" + Guid.NewGuid().ToString("N") + ".ps1");
                File.WriteAllText(file, provider.Script);
            }
            DebugEnabled = mode == RunScriptMode.Debug;
            State = ShellExecutingState.Running;
            File.Delete(_breakFlag);
            string wrapper = Shell.CreateWrapper(Path.GetFullPath(file), DebugEnabled && _userSettings.UseBreaking, Breakpoints, _breakFlag);
            new Thread(() =>
            {
                Run(wrapper);
                if (textFile != null) File.Delete(textFile);
            }) { IsBackground = true }.Start();
        }

        private void Run(string wrapper)
        {
            ScriptStarted?.Invoke(this, EventArgs.Empty);
            var start = new ProcessStartInfo("pwsh", "-NoProfile -NonInteractive -File \"" + wrapper + "\"")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8
            };
            var loaded = new List<SnapinInfo>();
            _scriptProcessId = 0;
            using (_process = Process.Start(start))
            {
                _process.ErrorDataReceived += (s, e) => { if (e.Data != null) Write(HostWriteTypeEnum.Error, e.Data); };
                _process.BeginErrorReadLine();
                string line;
                while ((line = _process.StandardOutput.ReadLine()) != null)
                {
                    string[] parts = line.Split(new[] { '|' }, 6);
                    if (line.StartsWith("##PID|")) _scriptProcessId = int.Parse(parts[1]);
                    else if (line.StartsWith("##SUSPEND|")) Suspend(parts[1], int.Parse(parts[2]));
                    else if (line.StartsWith("##PROGRESS|")) Write(HostWriteTypeEnum.Record, null, new ProgressRecord(int.Parse(parts[1]), parts[2], parts[3]));
                    else if (line.StartsWith("##MODULE|")) loaded.Add(new SnapinInfo { Name = parts[1], Path = parts[2], Type = SnapinType.Module });
                    else if (line.StartsWith("##FAILED|"))
                        ScriptFailed?.Invoke(this, new PipelineStateInfoEventArgs
                        {
                            FileName = parts[1], Line = int.Parse(parts[2]), Column = int.Parse(parts[3]),
                            Source = parts[4], Message = parts[5], StackTrace = string.Empty, IsTerminating = true
                        });
                    else if (line.StartsWith("WARNING: ")) Write(HostWriteTypeEnum.Warning, line.Substring(9));
                    else if (line.StartsWith("VERBOSE: ")) Write(HostWriteTypeEnum.Verbose, line.Substring(9));
                    else if (line.StartsWith("DEBUG: ")) Write(HostWriteTypeEnum.Debug, line.Substring(7));
                    else Write(HostWriteTypeEnum.Output, line);
                }
                _process.WaitForExit();
            }
            File.Delete(wrapper);
            Shell.LoadedModules = loaded;
            State = ShellExecutingState.Stopped;
            ScriptCompleted?.Invoke(this, EventArgs.Empty);
        }

        private void Suspend(string file, int line)
        {
            PSSyntaxEditorControl editor = SwitchTabForDebugger?.Invoke(new SelectFileArgs { FileName = file });
            if (editor == null)
            {
                _process.StandardInput.WriteLine("continue");
                return;
            }
            _position = new SEPosition(editor.Document, line, 1, editor.Document.OffsetOfLine(line));
            ScriptSuspended?.Invoke(this, new TypedEventArgs<SEPosition>(_position));
        }

        /// <summary>
        /// Resumes a suspended script.
        /// </summary>
        public void ContinueDebug()
        {
            _process.StandardInput.WriteLine("continue");
            ScriptResumed?.Invoke(this, new TypedEventArgs<SEPosition>(_position));
        }

        public void BreakDebug()
        {
            File.WriteAllText(_breakFlag, string.Empty);
        }

        /// <summary>
        /// Ends the process that runs the script; pwsh may be a launcher of it.
        /// </summary>
        public void StopDebug()
        {
            try
            {
                (_scriptProcessId > 0 ? Process.GetProcessById(_scriptProcessId) : _process).Kill();
            }
            catch (Exception exception) when (exception is InvalidOperationException || exception is ArgumentException)
            {
                // the script has ended already
            }
        }

        private void Write(HostWriteTypeEnum type, string message, ProgressRecord record = null)
        {
            PSHost.DebuggerManager?.HostCallBack?.Invoke(this, new HostWriteCallbackParameter { WriteType = type, Message = message, Record = record });
        }

        public void PSSyntaxEditorControl_ToggleBreakpoint(PSSyntaxEditorControl editor, int offset, bool simpleAlgorithm)
        {
            int line = editor.Document.LineAt(offset);
            Indicator indicator = editor.Document.Indicators.FirstOrDefault(i => i.Line == line);
            if (indicator != null)
                editor.Document.RemoveIndicator(indicator);
            else
                editor.Document.AddIndicator(new Indicator(line));
        }

        public void PSSyntaxEditorControl_DocumentIndicatorAdded(object sender, Indicator indicator)
        {
            _breakpoints.Add(new KeyValuePair<PSSyntaxEditorControl, Indicator>((PSSyntaxEditorControl)sender, indicator));
        }

        public void PSSyntaxEditorControl_DocumentIndicatorRemoved(object sender, Indicator indicator)
        {
            _breakpoints.RemoveAll(b => b.Value == indicator);
        }

        public void PSSyntaxEditorControl_DocumentIndicatorResized(object sender, Indicator indicator)
        {
        }
    }
}

namespace Quest.PowerGUI
{
    public class TypedEventArgs<T> : EventArgs
    {
        public TypedEventArgs(T value)
        {
            Value = value;
        }

        public T Value { get; private set; }
    }

    public enum SnapinType
    {
        Snapin,
        Module
    }

    public class SnapinInfo
    {
        public string Name { get; set; }
        public string Path { get; set; }
        public SnapinType Type { get; set; }
    }

    public class SettingsManager
    {
        public const string ID_SHELLPART = "Shell";

        public static ConsoleSettings ConsoleSettings { get; } = new ConsoleSettings();
    }

    public class ConsoleSettings
    {
        public Settings Settings { get; } = new Settings();
    }

    /// <summary>
    /// The settings file: a line for each loaded and each additional snap-in or module.
    /// </summary>
    public class Settings
    {
        private string _file;

        public List<SnapinInfo> LoadedSnapins { get; set; } = new List<SnapinInfo>();
        public List<SnapinInfo> AdditionalSnapins { get; set; } = new List<SnapinInfo>();

        public void Load(string file)
        {
            _file = file;
            string[] lines = File.Exists(file) ? File.ReadAllLines(file) : new string[0];
            Func<string, List<SnapinInfo>> read = part => lines.Select(l => l.Split('|')).Where(p => p.Length == 4 && p[0] == part)
                .Select(p => new SnapinInfo { Name = p[1], Path = p[2], Type = (SnapinType)Enum.Parse(typeof(SnapinType), p[3]) }).ToList();
            LoadedSnapins = read("Loaded");
            AdditionalSnapins = read("Additional");
        }

        public void SavePart(string part)
        {
            File.WriteAllLines(_file, LoadedSnapins.Select(s => "Loaded|" + s.Name + "|" + s.Path + "|" + s.Type)
                .Concat(AdditionalSnapins.Select(s => "Additional|" + s.Name + "|" + s.Path + "|" + s.Type)));
        }
    }

    public static class ConfigUtils
    {
        public static void PutLoadedSnapins(Settings settings, IEnumerable<SnapinInfo> snapins)
        {
            settings.LoadedSnapins = snapins.ToList();
        }

        public static void PutAdditionalSnapins(Settings settings, IEnumerable<SnapinInfo> snapins)
        {
            settings.AdditionalSnapins = snapins.ToList();
        }
    }
}

namespace Quest.PowerGUI.Engine.Shell
{
    public enum ShellExecutingState
    {
        Stopped,
        Running
    }

    public class ScriptParameters
    {
        public bool NewThread { get; set; }
        public bool Nested { get; set; }
    }

    public static class CmdLetImporter
    {
        /// <summary>
        /// The shell imports the settings' additional modules at the start of each run.
        /// </summary>
        public static void ImportCommands(ScriptShell shell, Settings settings, bool reload)
        {
            shell.Imports = settings.AdditionalSnapins.Select(s => s.Path).ToList();
        }
    }

    /// <summary>
    /// The runspace of the scripts and the pwsh script that runs one of them in it.
    /// </summary>
    public class ScriptShell
    {
        public Runspace Runspace { get; } = new Runspace();

        internal List<string> Imports { get; set; } = new List<string>();

        internal List<SnapinInfo> LoadedModules { get; set; } = new List<SnapinInfo>();

        public ICollection<SnapinInfo> GetModulesSnapins(bool snapinsOnly, ScriptParameters parameters)
        {
            return LoadedModules.ToList();
        }

        internal string CreateWrapper(string script, bool breaking, IEnumerable<KeyValuePair<string, int>> breakpoints, string breakFlag)
        {
            var text = new StringBuilder("[Console]::WriteLine(\"##PID|$PID\")\n$PSStyle.OutputRendering = 'PlainText'\n");
            foreach (string module in Imports)
                text.AppendLine("Import-Module " + Literal(module));
            text.AppendLine("$VerbosePreference = 'Continue'\n$DebugPreference = 'Continue'");
            foreach (KeyValuePair<string, object> variable in Runspace.SessionStateProxy.Variables)
                text.AppendLine("$global:" + variable.Key + " = " + Literal(variable.Value));
            text.AppendLine("function Write-Progress { param([string]$Activity, [string]$Status, [int]$Id) [Console]::WriteLine(\"##PROGRESS|$Id|$Activity|$Status\") }");
            if (breaking)
            {
                // Every line of the script stops when it holds a breakpoint or a break was asked for.
                text.AppendLine("$breakpoints = @(" + string.Join(",", breakpoints.Where(b => b.Key != null).Select(b => Literal(b.Key.ToLowerInvariant() + "|" + b.Value))) + ")");
                text.AppendLine("$stop = { if ($breakpoints -contains ($_.Script.ToLowerInvariant() + '|' + $_.Line) -or (Test-Path " + Literal(breakFlag) + ")) { Remove-Item " + Literal(breakFlag) + " -ErrorAction Ignore; [Console]::WriteLine('##SUSPEND|' + $_.Script + '|' + $_.Line); [void][Console]::In.ReadLine() } }");
                text.AppendLine("Set-PSBreakpoint -Script " + Literal(script) + " -Line (1.." + Math.Max(1, File.ReadAllLines(script).Length) + ") -Action $stop | Out-Null");
                foreach (var other in breakpoints.Where(b => b.Key != null && File.Exists(b.Key) && !string.Equals(b.Key, script, StringComparison.OrdinalIgnoreCase)))
                    text.AppendLine("Set-PSBreakpoint -Script " + Literal(other.Key) + " -Line " + other.Value + " -Action $stop | Out-Null");
            }
            text.AppendLine("try { & " + Literal(script) + " } catch { [Console]::WriteLine('##FAILED|' + $_.InvocationInfo.ScriptName + '|' + $_.InvocationInfo.ScriptLineNumber + '|' + $_.InvocationInfo.OffsetInLine + '|' + $_.FullyQualifiedErrorId + '|' + $_.Exception.Message) }");
            text.AppendLine("Get-Module | Where-Object ModuleBase -notlike \"$PSHOME*\" | ForEach-Object { [Console]::WriteLine('##MODULE|' + $_.Name + '|' + $_.Path) }");
            string wrapper = Path.Combine(Path.GetTempPath(), "run-" + Guid.NewGuid().ToString("N") + ".ps1");
            File.WriteAllText(wrapper, text.ToString());
            return wrapper;
        }

        private static string Literal(object value)
        {
            if (value == null) return "$null";
            if (value is bool) return (bool)value ? "$true" : "$false";
            if (value.GetType().IsPrimitive || value is decimal) return Convert.ToString(value, CultureInfo.InvariantCulture);
            return "'" + value.ToString().Replace("'", "''") + "'";
        }
    }
}

namespace Quest.PowerGUI.Engine.Shell.Host
{
    public enum HostCallbackParameterTypeEnum
    {
        Write,
        SetShellDebug,
        CmdletAdded,
        NewSnapin,
        RemovedSnapin,
        TabExpansion
    }

    public enum HostWriteTypeEnum
    {
        Normal,
        Output,
        Verbose,
        Progress,
        Debug,
        Error,
        Warning,
        WriteProgress,
        Record
    }

    public class HostCallbackParameter : EventArgs
    {
        public HostCallbackParameterTypeEnum Type { get; protected set; }
    }

    public class HostWriteCallbackParameter : HostCallbackParameter
    {
        public HostWriteCallbackParameter()
        {
            Type = HostCallbackParameterTypeEnum.Write;
        }

        public HostWriteTypeEnum WriteType { get; set; }
        public string Message { get; set; }
        public ProgressRecord Record { get; set; }
    }
}
