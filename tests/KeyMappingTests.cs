/*
 * Checks that the toggle-breakpoint key comes from the IDE's bindings for
 * "Debug.ToggleBreakpoint", and that it is Keys.None when the bindings are empty, the command is
 * absent or the DTE service is gone. Each test restores the binding "Global::F9", and the DTE
 * service, in finally, because the fixture is shared.
 */
using System.Windows.Forms;
using PowerGui.AddOn.Interfaces;
using Xunit;

namespace Tests
{
    [Collection("ide")]
    public class KeyMappingTests
    {
        private readonly IdeFixture _ide;

        public KeyMappingTests(IdeFixture ide)
        {
            _ide = ide;
        }

        private Keys ToggleBreakpoint
        {
            // The service is asked again on every read, so each assertion sees the bindings as
            // they are at that moment.
            get { return ((ICommandKeyMappings)_ide.Package.GetService(typeof(ICommandKeyMappings))).ToggleBreakpoint; }
        }

        [Fact]
        public void TheToggleBreakpointKeyIsReadFromTheIdesBindings()
        {
            Assert.Equal(Keys.F9, ToggleBreakpoint);
            var bindings = _ide.Ide.CommandBindings;
            try
            {
                bindings["Debug.ToggleBreakpoint"] = new object[] { "F8" };
                Assert.Equal(Keys.F8, ToggleBreakpoint);
                // Two entries are expected to combine into Control plus F2, with the scope before
                // "::" ignored.
                bindings["Debug.ToggleBreakpoint"] = new object[] { "Global::Control", "Text Editor::F2" };
                Assert.Equal(Keys.Control | Keys.F2, ToggleBreakpoint);
                // Modifier names joined by "+" are expected to parse, here to Control, Shift and
                // F9.
                bindings["Debug.ToggleBreakpoint"] = new object[] { "Global::Ctrl+Shift+F9" };
                Assert.Equal(Keys.Control | Keys.Shift | Keys.F9, ToggleBreakpoint);
            }
            finally
            {
                bindings["Debug.ToggleBreakpoint"] = new object[] { "Global::F9" };
            }
        }

        [Fact]
        public void NoneWithoutTheIdeTheCommandOrItsBindings()
        {
            var bindings = _ide.Ide.CommandBindings;
            var dte = typeof(EnvDTE.DTE).GUID;
            object service = _ide.Ide.Services[dte];
            try
            {
                bindings["Debug.ToggleBreakpoint"] = new object[0];
                Assert.Equal(Keys.None, ToggleBreakpoint);
                bindings.Remove("Debug.ToggleBreakpoint");
                Assert.Equal(Keys.None, ToggleBreakpoint);
                // Without the DTE entry, the IDE's QueryService answers E_NOINTERFACE for it.
                _ide.Ide.Services.Remove(dte);
                Assert.Equal(Keys.None, ToggleBreakpoint);
            }
            finally
            {
                _ide.Ide.Services[dte] = service;
                bindings["Debug.ToggleBreakpoint"] = new object[] { "Global::F9" };
            }
        }
    }
}
