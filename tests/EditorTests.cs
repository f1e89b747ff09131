using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using PowerGui.AddOn.Impl;
using PowerGui.AddOn.Interfaces;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Puts the class in the "ide" collection, so it gets the one IdeFixture instance and its tests
    /// run one at a time.
    /// </summary>
    [Collection("ide")]
    public class EditorTests
    {
        private readonly IdeFixture _ide;

        public EditorTests(IdeFixture ide)
        {
            _ide = ide;
        }

        /// <summary>
        /// Invokes the protected Control.OnKeyDown through reflection, so the editor's override
        /// handles the keys as if they were typed, without the control needing focus or a message
        /// loop.
        /// </summary>
        private static void Press(IScriptEditor editor, Keys keys)
        {
            typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(editor.EditorControl, new object[] { new KeyEventArgs(keys) });
        }

        /// <summary>
        /// The closer thread starts before show because the dialogs are modal and show returns only
        /// after the form closes. Join then waits until the closer has found a form or has given up
        /// after 200 polls of 100 ms, about 20 seconds.
        /// </summary>
        private static bool ShowAndClose(Action show, params string[] titles)
        {
            bool found = false;
            var closer = IdeFixture.CloseForm(f => found = f, titles);
            show();
            closer.Join();
            return found;
        }

        [Fact]
        public void SaveWritesTheLoadedEncodingAndSaveAsANewFile()
        {
            string file = Path.Combine(_ide.Folder, "utf8.ps1");
            // UTF8Encoding(true) writes the mark EF BB BF ahead of the text, and the save is
            // expected to keep it.
            File.WriteAllText(file, "\"one\"\n", new UTF8Encoding(true));
            IScriptEditor editor = _ide.PowerGui.CreateEditorInstance(file);
            editor.EditorControl.Text += "\"two\"\n";

            editor.SaveFile();
            byte[] saved = File.ReadAllBytes(file);
            Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, saved.Take(3));
            Assert.Equal("\"one\"\n\"two\"\n", Encoding.UTF8.GetString(saved, 3, saved.Length - 3));

            string other = Path.Combine(_ide.Folder, "saved-as.ps1");
            editor.EditorControl.Text += "\"three\"\n";
            editor.SaveFile(other);
            // The original file must still hold exactly the bytes of the first save, without the
            // third line that went only into the saved-as file.
            Assert.Equal(saved, File.ReadAllBytes(file));
            Assert.Equal("\"one\"\n\"two\"\n\"three\"\n", File.ReadAllText(other, Encoding.UTF8));
            Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, File.ReadAllBytes(other).Take(3));
            editor.EditorControl.Dispose();
        }

        [Fact]
        public void AUtf16FileKeepsItsEncodingAndMark()
        {
            string file = Path.Combine(_ide.Folder, "utf16.ps1");
            // Encoding.Unicode is UTF-16 little endian and writes the mark FF FE, which the
            // assertion after the save expects ahead of both lines.
            File.WriteAllText(file, "\"ü\"\n", Encoding.Unicode);
            IScriptEditor editor = _ide.PowerGui.CreateEditorInstance(file);
            Assert.Equal(Encoding.Unicode, editor.DocumentEncoding);

            editor.EditorControl.Text += "\"ö\"\n";
            editor.SaveFile();
            Assert.Equal(Encoding.Unicode.GetPreamble().Concat(Encoding.Unicode.GetBytes("\"ü\"\n\"ö\"\n")), File.ReadAllBytes(file));
            editor.EditorControl.Dispose();
        }

        [Fact]
        public void CtrlIInsertsTheChosenSnippetAtTheCaret()
        {
            var editor = (PsControlWrapper)_ide.PowerGui.CreateEditorInstance();
            using (var form = new Form())
            {
                form.Controls.Add(editor);
                form.Show();
                editor.Text = "# top\n";
                // Offset 6 is just past "# top\n" (five characters plus the newline), the end of
                // the text, so the snippet starts on a line of its own.
                editor.Caret.Offset = 6;
                Press(editor, Keys.Control | Keys.I);

                ContextMenuStrip popup = editor.IntelliPrompt.CodeSnippets.Popup;
                // The popup lists the snippets in this order, so index 1 below is "function".
                Assert.Equal(new[] { "foreach", "function" }, popup.Items.Cast<ToolStripItem>().Select(i => i.Text));
                popup.Items[1].PerformClick();
                // The line endings are normalized so that the assertion holds whether the editor
                // stores \r\n or \n.
                Assert.Equal("# top\nfunction Verb-Noun {\n    param()\n}", editor.Text.Replace("\r\n", "\n"));
                popup.Close();
            }
        }

        [Fact]
        public void AReadOnlyEditorInsertsNoSnippet()
        {
            var editor = (PsControlWrapper)_ide.PowerGui.CreateEditorInstance();
            editor.ReadOnly = true;
            Press(editor, Keys.Control | Keys.I);
            // A read-only editor is expected to create no popup at all, so Popup stays null and
            // the text stays empty.
            Assert.Null(editor.IntelliPrompt.CodeSnippets.Popup);
            Assert.Equal(string.Empty, editor.Text);
            editor.Dispose();
        }

        [Fact]
        public void PrintAndPageSetupOpenTheirDialogs()
        {
            IScriptEditor editor = _ide.PowerGui.CreateEditorInstance(_ide.Script("print.ps1", "\"print me\"\n"));
            Assert.True(ShowAndClose(editor.ShowPrintDialog, "Print"));
            // Without an installed printer the framework's page setup says so in its error box.
            Assert.True(ShowAndClose(editor.ShowPageSetupForm, "Page Setup", "Error"));
            editor.EditorControl.Dispose();
        }

        [Fact]
        public void F9TogglesABreakpointOnTheCaretLine()
        {
            string file = _ide.Script("toggle.ps1", "\"a\"\n\"b\"\n");
            var editor = (PsControlWrapper)_ide.PowerGui.CreateEditorInstance(file);
            editor.Caret.Offset = 5;

            Press(editor, Keys.F9);
            Assert.Contains(_ide.Manager.Breakpoints, b => b.Key == file && b.Value == 2);
            Press(editor, Keys.F9);
            // The second F9 on the same line removes the breakpoint, leaving none for the file.
            Assert.DoesNotContain(_ide.Manager.Breakpoints, b => b.Key == file);
            editor.Dispose();
        }

        [Fact]
        public void AFocusedEditorBecomesTheCurrentOne()
        {
            IScriptEditor first = _ide.PowerGui.CreateEditorInstance(), second = _ide.PowerGui.CreateEditorInstance();
            using (var form = new Form())
            {
                form.Controls.Add(first.EditorControl);
                form.Controls.Add(second.EditorControl);
                form.Show();
                second.EditorControl.Focus();
                // DoEvents lets the focus messages be handled before the debugger's current editor
                // is checked.
                Application.DoEvents();
                Assert.Same(second, _ide.PowerGui.Debugger.CurrentEditor);
                first.EditorControl.Focus();
                Application.DoEvents();
                Assert.Same(first, _ide.PowerGui.Debugger.CurrentEditor);
            }
            Assert.IsType<EditorFontsAndColors>(first.FontAndColors);
        }
    }
}
