/*
 * Runs scripts through the PowerGui debugger using IdeFixture.Run: the current editor's script, a
 * file by path and plain text. It checks the event produced by each kind of write, the report of a
 * terminating error, and the state kept in the one runspace between runs. An imported module is
 * saved to the settings and is available in a later run, and a variable set beforehand is seen by
 * the next run.
 */
using System.IO;
using System.Linq;
using Quest.PowerGUI;
using Xunit;

namespace Tests
{
    [Collection("ide")]
    public class RunTests
    {
        private readonly IdeFixture _ide;

        public RunTests(IdeFixture ide)
        {
            _ide = ide;
        }

        [Fact]
        public void ExecuteRunsTheCurrentEditorsScriptWithEachKindOfWrite()
        {
            // The final empty string makes the joined script end with a newline.
            string file = _ide.Script("writes.ps1", string.Join("\n",
                "\"out\"", "Write-Host 'host'", "Write-Warning 'warn'", "Write-Verbose 'verb'", "Write-Debug 'dbg'",
                "Write-Error 'err'", "Write-Progress -Id 7 -Activity 'act' -Status 'half'", ""));
            var editor = _ide.PowerGui.CreateEditorInstance(file);
            _ide.PowerGui.Debugger.CurrentEditor = editor;

            var events = _ide.Run(_ide.PowerGui.Debugger.Execute);

            Assert.Equal("Started:", events.First());
            Assert.Equal("Completed:", events.Last());
            Assert.Contains("Write:out", events);
            Assert.Contains("Write:host", events);
            Assert.Contains("Warning:warn", events);
            // Write-Verbose text is expected as a Write event, and the warning must not be
            // reported again as verbose.
            Assert.DoesNotContain("Verbose:warn", events);
            Assert.Contains("Write:verb", events);
            Assert.Contains("Debug:dbg", events);
            // The error text carries more than the message, so only its prefix and the word are
            // checked.
            Assert.Contains(events, e => e.StartsWith("Error:") && e.Contains("err"));
            Assert.Contains("Progress:7|act|half", events);
            editor.EditorControl.Dispose();
        }

        [Fact]
        public void ATerminatingErrorFailsAtItsLineThenCompletes()
        {
            string file = _ide.Script("throws.ps1", "\"before\"\n$x = 1\nthrow \"broken here\"\n\"after\"\n");

            var events = _ide.Run(() => _ide.PowerGui.Debugger.Execute(file));

            // The fields are file, line, message and StopExecutionError, which is True for a
            // terminating error.
            Assert.Contains("Failed:" + file + "|3|broken here|True", events);
            Assert.DoesNotContain("Write:after", events);
            Assert.Equal("Completed:", events.Last());
        }

        [Fact]
        public void ExecuteTextRunsAgainAfterARunCompletes()
        {
            // "1 + 2" writes 3; the second run shows that the debugger accepts new text once a run
            // has completed.
            Assert.Contains("Write:3", _ide.Run(() => _ide.PowerGui.Debugger.ExecuteText("1 + 2")));
            Assert.Contains("Write:second", _ide.Run(() => _ide.PowerGui.Debugger.ExecuteText("'second'")));
        }

        [Fact]
        public void AModuleAScriptLoadedIsSavedAndImportedInLaterRuns()
        {
            string module = _ide.Script("Greeting.psm1", "function Get-Greeting { 'hello from the module' }\n");

            _ide.Run(() => _ide.PowerGui.Debugger.ExecuteText("Import-Module '" + module + "'"));
            Assert.Contains(SettingsManager.ConsoleSettings.Settings.AdditionalSnapins, s => s.Path == module);
            // The module is expected to be saved in the settings object and in
            // ScriptEditor.settings in the working directory, as a line starting with
            // "Additional|Greeting|" and the path.
            Assert.Contains(File.ReadAllLines("ScriptEditor.settings"), l => l.StartsWith("Additional|Greeting|" + module));

            // Get-Greeting runs without a new import, so the module was loaded again for this run.
            Assert.Contains("Write:hello from the module", _ide.Run(() => _ide.PowerGui.Debugger.ExecuteText("Get-Greeting")));
        }

        [Fact]
        public void AVariableSetIsThereInTheNextRun()
        {
            _ide.PowerGui.Debugger.SetVariable("answer", 42);

            // SetVariable puts the value straight into the runspace, before any run; the next
            // run's output shows it is still an Int32.
            Assert.Equal(42, _ide.PowerGui.Debugger.Runspace.SessionStateProxy.GetVariable("answer"));
            Assert.Contains("Write:42 Int32", _ide.Run(() => _ide.PowerGui.Debugger.ExecuteText("\"$answer $($answer.GetType().Name)\"")));
        }
    }
}
