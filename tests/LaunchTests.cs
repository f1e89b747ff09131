/*
 * Checks that a debug launch passes the current editor's script to the IDE debugger and that the
 * script runs. Both the package's launcher service and the PowerShellDebugger itself go through
 * one helper, which starts the launch inside IdeFixture.Run. The helper reads the target the IDE
 * recorded and looks for the script's output among the events. Null arguments must be refused,
 * naming the argument, before any target reaches the IDE.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.VisualStudio.Shell.Interop;
using PowerGuiVsx.Core;
using PowerGuiVsx.Interfaces;
using Xunit;

namespace Tests
{
    [Collection("ide")]
    public class LaunchTests
    {
        private readonly IdeFixture _ide;

        public LaunchTests(IdeFixture ide)
        {
            _ide = ide;
        }

        /// <summary>
        /// Sets the current editor first, because the launched target is expected to be that
        /// editor's file, with its folder as the working directory.
        /// </summary>
        private void LaunchesTheCurrentScript(IDebuggerLauncher launcher)
        {
            string file = _ide.Script("launch.ps1", "\"launched\"\n");
            var editor = _ide.PowerGui.CreateEditorInstance(file);
            _ide.PowerGui.Debugger.CurrentEditor = editor;

            var events = _ide.Run(() => launcher.LaunchDebugger(_ide.Ide.UIShell, _ide.Ide.Debugger, (IEditorFactory)_ide.PowerGui, 3));

            // LaunchedTargets keeps growing across tests on the shared IDE, so the newest entry
            // belongs to this launch.
            VsDebugTargetInfo target = _ide.Ide.LaunchedTargets.Last();
            Assert.Equal(file, target.bstrExe);
            Assert.Equal(_ide.Folder, target.bstrCurDir);
            Assert.Equal(new Guid("43ACAB74-8226-4920-B489-BFCF05372437"), target.clsidCustom);
            Assert.Equal(DEBUG_LAUNCH_OPERATION.DLO_CreateProcess, target.dlo);
            // The launch flags passed as 3 are expected to reach the target unchanged.
            Assert.Equal(3u, target.grfLaunch);
            Assert.Contains("Write:launched", events);
            editor.EditorControl.Dispose();
        }

        [Fact]
        public void TheLauncherServiceRunsTheCurrentScriptInTheIdeDebugger()
        {
            LaunchesTheCurrentScript((IDebuggerLauncher)_ide.Package.GetService(typeof(IDebuggerLauncher)));
        }

        [Fact]
        public void TheDebuggerRunsTheCurrentScriptInTheIdeDebugger()
        {
            LaunchesTheCurrentScript((PowerShellDebugger)_ide.PowerGui.Debugger);
        }

        [Fact]
        public void NullArgumentsAreRefusedAndNothingLaunches()
        {
            // The count is taken first so the test can show that none of the refused calls
            // recorded a target.
            int launched = _ide.Ide.LaunchedTargets.Count;
            var factory = (IEditorFactory)_ide.PowerGui;
            foreach (IDebuggerLauncher launcher in new IDebuggerLauncher[] { (IDebuggerLauncher)_ide.Package.GetService(typeof(IDebuggerLauncher)), (PowerShellDebugger)_ide.PowerGui.Debugger })
            {
                // ParamName shows that each null argument is reported under its own name: shell,
                // debugger and factory.
                Assert.Equal("shell", Assert.Throws<ArgumentNullException>(() => launcher.LaunchDebugger(null, _ide.Ide.Debugger, factory, 0)).ParamName);
                Assert.Equal("debugger", Assert.Throws<ArgumentNullException>(() => launcher.LaunchDebugger(_ide.Ide.UIShell, null, factory, 0)).ParamName);
                Assert.Equal("factory", Assert.Throws<ArgumentNullException>(() => launcher.LaunchDebugger(_ide.Ide.UIShell, _ide.Ide.Debugger, null, 0)).ParamName);
            }
            Assert.Equal(launched, _ide.Ide.LaunchedTargets.Count);
        }
    }
}
