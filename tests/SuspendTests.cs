/*
 * Drives debug runs through the shared IDE fixture and checks the ordered event strings each run
 * reports. It covers suspending at breakpoints and on Break, resuming, Stop ending a run, a
 * no-debug run that never suspends, and an error form instead of a suspension when the running
 * text has no editor. Each test builds its editor with Editor, passes the fixture's Run a start
 * action plus a callback that inspects the latest event, and reacts by breaking, continuing or
 * stopping.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using PowerGui.AddOn.Impl;
using PowerGuiVsx.Core;
using Xunit;

namespace Tests
{
    [Collection("ide")]
    public class SuspendTests
    {
        /// <summary>
        /// Each of the 15 iterations sleeps 100 ms, so the run lasts at least 1.5 seconds, which
        /// leaves time for a Break or Stop issued after "tick 1" to take effect before the last
        /// tick.
        /// </summary>
        private const string Loop = "foreach ($i in 1..15) {\n    Start-Sleep -Milliseconds 100\n    \"tick $i\"\n}\n";
        private readonly IdeFixture _ide;

        public SuspendTests(IdeFixture ide)
        {
            _ide = ide;
        }

        private PsControlWrapper Editor(string name, string text, params int[] breakpointLines)
        {
            var editor = (PsControlWrapper)_ide.PowerGui.CreateEditorInstance(_ide.Script(name, text));
            foreach (int line in breakpointLines)
                _ide.Manager.PSSyntaxEditorControl_ToggleBreakpoint(editor, editor.Document.OffsetOfLine(line), false);
            _ide.PowerGui.Debugger.CurrentEditor = editor;
            return editor;
        }

        /// <summary>
        /// Continues each suspension as the IDE's user would, after it has been reported.
        /// </summary>
        private void ContinueEach(List<string> events)
        {
            // Continue is queued to the thread pool instead of being called inside the callback
            // that reported the suspension.
            if (events.Last().StartsWith("Suspended:"))
                ThreadPool.QueueUserWorkItem(_ => _ide.Manager.ContinueDebug());
        }

        [Fact]
        public void ARunSuspendsAtEachBreakpointAndContinues()
        {
            PsControlWrapper editor = Editor("breakpoints.ps1", "\"one\"\n\"two\"\n\"three\"\n\"four\"\n", 2, 4);

            var events = _ide.Run(_ide.PowerGui.Debugger.Execute, ContinueEach);

            Assert.Equal(new[] { "Started:", "Write:one", "Suspended:" + editor.FileName + "|2|1|6", "Resumed:", "Write:two", "Write:three",
                "Suspended:" + editor.FileName + "|4|1|20", "Resumed:", "Write:four", "Completed:" }, events);

            var debugger = (PowerShellDebugger)_ide.PowerGui.Debugger;
            // With breaking turned off, the same breakpoints are passed without suspending. The
            // finally block restores the flag because later tests share the debugger.
            debugger.UseBreaking = false;
            try
            {
                Assert.Equal(new[] { "Started:", "Write:one", "Write:two", "Write:three", "Write:four", "Completed:" }, _ide.Run(debugger.Execute));
            }
            finally
            {
                debugger.UseBreaking = true;
            }
            editor.Dispose();
        }

        [Fact]
        public void BreakSuspendsADebugRunAndStopEndsIt()
        {
            PsControlWrapper editor = Editor("break.ps1", Loop);
            IdeFixture ide = _ide;

            var events = _ide.Run(ide.PowerGui.Debugger.Execute, e =>
            {
                if (e.Last() == "Write:tick 1") ide.PowerGui.Debugger.Break();
                if (e.Last().StartsWith("Suspended:")) ThreadPool.QueueUserWorkItem(_ => ide.PowerGui.Debugger.Stop());
            });

            Assert.Contains(events, e => e.StartsWith("Suspended:" + editor.FileName + "|"));
            Assert.DoesNotContain("Write:tick 15", events);
            Assert.Equal("Completed:", events.Last());
            editor.Dispose();
        }

        [Fact]
        public void ANormalRunNeitherBreaksNorSuspends()
        {
            PsControlWrapper editor = Editor("normal.ps1", Loop, 3);

            var events = _ide.Run(_ide.PowerGui.Debugger.ExecuteNoDebug, e => { if (e.Last() == "Write:tick 1") _ide.PowerGui.Debugger.Break(); });

            Assert.DoesNotContain(events, e => e.StartsWith("Suspended:"));
            Assert.Contains("Write:tick 15", events);
            _ide.Manager.PSSyntaxEditorControl_ToggleBreakpoint(editor, editor.Document.OffsetOfLine(3), false);
            editor.Dispose();
        }

        [Fact]
        public void WithoutAnEditorOfTheFileTheErrorShowsAndTheRunGoesOn()
        {
            bool shown = false;
            Thread closer = null;
            IdeFixture ide = _ide;

            var events = _ide.Run(() => ide.PowerGui.Debugger.ExecuteText(Loop), e =>
            {
                if (e.Last() == "Write:tick 1")
                {
                    // ExecuteText runs text that has no editor, so Break is expected to raise a
                    // form matched by "Error occurred" rather than suspend. The closer thread
                    // records whether it found that form.
                    closer = IdeFixture.CloseForm(found => shown = found, "Error occurred");
                    ide.PowerGui.Debugger.Break();
                }
            });

            closer.Join();
            Assert.True(shown);
            Assert.DoesNotContain(events, e => e.StartsWith("Suspended:"));
            Assert.Contains("Write:tick 15", events);
        }
    }
}
