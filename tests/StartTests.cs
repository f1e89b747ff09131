/*
 * Checks, against the IDE fixture shared by the "ide" collection, that the package loads and
 * reports its PowerGui state, that script editors stay listed only until their controls are
 * disposed, and that creating an editor fails without the PowerShell syntax file. xUnit runs the
 * classes of one collection one at a time and gives each the same fixture instance, so a test that
 * changes shared state has to put it back.
 */
using System;
using System.IO;
using System.Linq;
using PowerGui.AddOn.Interfaces;
using LorleFen.PowerGUIVsx;
using PowerGuiVsx.Interfaces;
using Xunit;

namespace Tests
{
    [Collection("ide")]
    public class StartTests
    {
        private readonly IdeFixture _ide;

        public StartTests(IdeFixture ide)
        {
            _ide = ide;
        }

        [Fact]
        public void TheIdeLoadsThePackageWhichComposesAndReports()
        {
            Assert.NotNull(_ide.PowerGui);
            Assert.True(_ide.PowerGui.Installed);
            // The install path is expected to be empty, and the package must report the same value
            // as the PowerGui object.
            Assert.Equal(string.Empty, _ide.PowerGui.InstallPath);
            Assert.Equal(_ide.PowerGui.InstallPath, ((IPowerGUIExtPackage)_ide.Package).InstallPath);
            Assert.Equal(new Version(3, 0), ((PowerGui.AddOn.Impl.PowerGui)_ide.PowerGui).SupportedVersion);
            Assert.Contains(AppDomain.CurrentDomain.GetAssemblies(), a => a.GetName().Name == "ScriptEditor");
            Assert.NotNull(_ide.Package.GetService(typeof(IDebuggerLauncher)));
            Assert.NotNull(_ide.PowerGui.Debugger);
            Assert.Null(_ide.PowerGui.Console);
        }

        [Fact]
        public void EditorsAreListedUntilDisposed()
        {
            string file = _ide.Script("open.ps1", "\"opened\"\n");
            IScriptEditor empty = _ide.PowerGui.CreateEditorInstance();
            IScriptEditor loaded = _ide.PowerGui.CreateEditorInstance(file);

            Assert.Equal(file, loaded.FileName);
            Assert.Equal("\"opened\"\n", loaded.EditorControl.Text);
            Assert.Null(empty.FileName);
            Assert.Contains(empty, _ide.PowerGui.Editors);
            Assert.Contains(loaded, _ide.PowerGui.Editors);

            loaded.EditorControl.Dispose();
            empty.EditorControl.Dispose();
            Assert.DoesNotContain(loaded, _ide.PowerGui.Editors);
            Assert.DoesNotContain(empty, _ide.PowerGui.Editors);
        }

        [Fact]
        public void NoEditorWithoutTheLanguageFile()
        {
            // The syntax file is moved by a relative path in the current directory, and the
            // finally block moves it back so that later tests sharing the fixture can still open
            // editors.
            File.Move("PowerShellSyntax.xml", "PowerShellSyntax.xml.away");
            try
            {
                int count = _ide.PowerGui.Editors.Count();
                Assert.Throws<FileNotFoundException>(() => _ide.PowerGui.CreateEditorInstance());
                // A failed creation must leave the editor list as it was.
                Assert.Equal(count, _ide.PowerGui.Editors.Count());
            }
            finally
            {
                File.Move("PowerShellSyntax.xml.away", "PowerShellSyntax.xml");
            }
        }
    }
}
