// Stand-in for the editor program's script editor control, on a plain WinForms text box: files in
// the encoding their byte order mark names, printing through the framework's dialogs, F9 for
// breakpoints, and the plain settings properties.
using System;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using ActiproSoftware.SyntaxEditor;
using Quest.PowerGUI.Engine.Shared;
using Quest.PowerGUI.Engine.Shell;
using Quest.PowerGUI.ScriptEditor.Shared.Debugger;

namespace Quest.PowerGUI.ScriptEditor.Shared
{
    public class PSSyntaxEditorControl : TextBox
    {
        private Document _document;

        public PSSyntaxEditorControl()
        {
            Caret = new Caret(this);
            IntelliPrompt = new IntelliPrompt(this);
        }

        public event EventHandler<ToggleBreakpointEventArgs> ToggleBreakpoint;
        public event EventHandler<IndicatorEventArgs> DocumentIndicatorAdded;
        public event EventHandler<IndicatorEventArgs> DocumentIndicatorRemoved;
        public event EventHandler<IndicatorEventArgs> DocumentIndicatorResized;

        public Document Document
        {
            get { return _document; }
            set
            {
                if (value != null) { Text = value.Text; value.Owner = this; }
                _document = value;
            }
        }

        public string Filename
        {
            get { return Document.Filename; }
        }

        public Caret Caret { get; private set; }
        public IntelliPrompt IntelliPrompt { get; private set; }
        public bool AutoCheckSyntax { get; set; }
        public string Script { get; set; }
        /// <summary>
        /// This is only stored, and nothing in this text-box control draws matching brackets. The
        /// Actipro SyntaxEditor property of the same name highlights the bracket pair at the caret
        /// when it is on.
        /// </summary>
        public bool BracketHighlightingVisible { get; set; }
        public bool IndicatorMarginBreakPointsOnClick { get; set; }
        public bool LineNumbering { get; set; }

        public bool WordWrapping
        {
            get { return WordWrap; }
            set { WordWrap = value; }
        }

        public void Initialize()
        {
            Multiline = true;
            AcceptsTab = true;
            ScrollBars = ScrollBars.Both;
        }

        /// <summary>
        /// IntelliSense is not part of the stand-in.
        /// </summary>
        public static void InitializeProviderISense(ScriptShell shell, DebuggerManager manager)
        {
        }

        /// <summary>
        /// Loads a file and returns the encoding its byte order mark names, or the default one.
        /// </summary>
        public Encoding LoadFile(string filename)
        {
            byte[] bytes = File.ReadAllBytes(filename);
            Encoding encoding = Encoding.Default;
            int skip = 0;
            foreach (Encoding marked in new[] { new UTF8Encoding(true), Encoding.Unicode, Encoding.BigEndianUnicode })
            {
                byte[] mark = marked.GetPreamble();
                if (bytes.Take(mark.Length).SequenceEqual(mark))
                {
                    encoding = marked;
                    skip = mark.Length;
                    break;
                }
            }
            Text = encoding.GetString(bytes, skip, bytes.Length - skip);
            Document.Filename = Path.GetFullPath(filename);
            return encoding;
        }

        public void SaveFile(Encoding encoding, bool writeByteOrderMark)
        {
            Save(Document.Filename, encoding, writeByteOrderMark);
        }

        public void SaveFile(string filename, Encoding encoding)
        {
            Save(filename, encoding, true);
            Document.Filename = Path.GetFullPath(filename);
        }

        private void Save(string filename, Encoding encoding, bool writeByteOrderMark)
        {
            encoding = encoding ?? Encoding.Default;
            byte[] mark = writeByteOrderMark ? encoding.GetPreamble() : new byte[0];
            File.WriteAllBytes(filename, mark.Concat(encoding.GetBytes(Text)).ToArray());
        }

        public void Print()
        {
            using (PrintDocument document = CreatePrintDocument())
            using (var dialog = new PrintDialog { Document = document, UseEXDialog = true })
            {
                if (dialog.ShowDialog(this) == DialogResult.OK)
                    document.Print();
            }
        }

        public void ShowPageSetupForm(Control owner)
        {
            using (PrintDocument document = CreatePrintDocument())
            using (var dialog = new PageSetupDialog { Document = document })
            {
                dialog.ShowDialog(owner);
            }
        }

        private PrintDocument CreatePrintDocument()
        {
            var document = new PrintDocument { DocumentName = Document.Filename ?? "Untitled" };
            string[] lines = Text.Split('\n');
            int next = 0;
            document.PrintPage += (s, e) =>
            {
                float y = e.MarginBounds.Top, height = Font.GetHeight(e.Graphics);
                while (next < lines.Length && y + height <= e.MarginBounds.Bottom)
                {
                    e.Graphics.DrawString(lines[next++].TrimEnd('\r'), Font, Brushes.Black, e.MarginBounds.Left, y);
                    y += height;
                }
                e.HasMorePages = next < lines.Length;
            };
            return document;
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.KeyCode == Keys.F9 && !e.Control && !e.Alt && !e.Shift)
                ToggleBreakpoint?.Invoke(this, new ToggleBreakpointEventArgs(this, Caret.Offset, false));
            base.OnKeyDown(e);
        }

        internal void OnDocumentIndicatorAdded(Indicator indicator)
        {
            DocumentIndicatorAdded?.Invoke(this, new IndicatorEventArgs(indicator));
        }

        internal void OnDocumentIndicatorRemoved(Indicator indicator)
        {
            DocumentIndicatorRemoved?.Invoke(this, new IndicatorEventArgs(indicator));
        }
    }

    /// <summary>
    /// A position in an editor's document: one-based line and column, offset from its start.
    /// </summary>
    public class SEPosition
    {
        public SEPosition(Document document, int line, int column, int offset)
        {
            Document = document;
            Line = line;
            Column = column;
            Offset = offset;
        }

        public Document Document { get; private set; }
        public int Line { get; private set; }
        public int Column { get; private set; }
        public int Offset { get; private set; }
    }

    public class SelectFileArgs : EventArgs
    {
        public string FileName { get; set; }
    }

    /// <summary>
    /// A terminating error of a script: where it happened and what it said.
    /// </summary>
    public class PipelineStateInfoEventArgs : EventArgs
    {
        public string FileName { get; set; }
        public int Line { get; set; }
        public int Column { get; set; }
        public string Message { get; set; }
        public string Source { get; set; }
        public string StackTrace { get; set; }
        public bool IsTerminating { get; set; }
    }
}

namespace Quest.PowerGUI.Engine.Shared
{
    using Quest.PowerGUI.ScriptEditor.Shared;

    public class ToggleBreakpointEventArgs : EventArgs
    {
        public ToggleBreakpointEventArgs(PSSyntaxEditorControl editor, int offset, bool simpleAlgorithm)
        {
            Editor = editor;
            Offset = offset;
            SimpleAlgorithm = simpleAlgorithm;
        }

        public PSSyntaxEditorControl Editor { get; private set; }
        public int Offset { get; private set; }
        public bool SimpleAlgorithm { get; private set; }
    }
}

namespace Quest.PowerGUI.ScriptEditor
{
    public class EditorSettings
    {
        public static EditorSettings Instance { get; } = new EditorSettings();

        public Font Font { get; set; } = new Font(FontFamily.GenericMonospace, 10f);

        public bool ViewLineNumbers { get; set; } = true;
    }
}
