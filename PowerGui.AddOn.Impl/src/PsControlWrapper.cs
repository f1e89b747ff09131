/*
 * Wraps a PowerShell syntax editor control so the add-on host can use it through its script editor
 * interface, and exports it under that interface. The constructor sets editor defaults and makes
 * this editor the host debugger's current editor whenever it gains focus. It also forwards
 * breakpoint and indicator events to the debugger, then loads the PowerShell language definition
 * from the host's install folder. Loading a file records the encoding it reports, and both save
 * methods reuse that encoding. A second small class presents a syntax editor position as file
 * name, line, column and offset.
 */
using System;
using System.ComponentModel.Composition;
using System.ComponentModel.Design;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using ActiproSoftware.SyntaxEditor;
using Quest.PowerGUI.Engine.Shared;
using Quest.PowerGUI.ScriptEditor;
using Quest.PowerGUI.ScriptEditor.Shared;
using PowerGui.AddOn.Interfaces;
using PowerGuiVsx.Core;

namespace PowerGui.AddOn.Impl
{
    [Export(typeof(IScriptEditor))]
    public class PsControlWrapper : PSSyntaxEditorControl, IScriptEditor
    {
        private Guid _id;
        private readonly IPowerGui _powerGui;
        private IEditorFontAndColors _fontsAndColors;
        private Encoding _encoding;



        /// <summary>
        /// Initialize is called last because it reads _powerGui.InstallPath, so _powerGui must
        /// already be assigned.
        /// </summary>
        public PsControlWrapper(IPowerGui powerGui, IDebugger debug) : base()
        {
            _powerGui = powerGui;
            _id = Guid.NewGuid();

            // set some default properties
            AutoCheckSyntax = true;
            Dock = DockStyle.Fill;
            // A new Document is assigned before line modification marking is enabled, so that
            // setting applies to the new document.
            Document = new Document();
            ReadOnly = false;
            Script = null;
            BracketHighlightingVisible = true;
            Document.LineModificationMarkingEnabled = true;
            IndicatorMarginBreakPointsOnClick = true;
            WordWrapping = false;
            Font = EditorSettings.Instance.Font;
            LineNumbering = EditorSettings.Instance.ViewLineNumbers;

            _fontsAndColors = new EditorFontsAndColors(this);
            
            GotFocus += _psControl_GotFocus;

            var debugger = debug as PowerShellDebugger;

            // Each lambda passes the editor's event data unchanged to the matching handler on the
            // debugger, so breakpoints and indicators stay in step with the debugger.
            ToggleBreakpoint += (s,e) => debugger.Debugger.PSSyntaxEditorControl_ToggleBreakpoint(e.Editor, e.Offset, e.SimpleAlgorithm);
            DocumentIndicatorRemoved += (s, e) => debugger.Debugger.PSSyntaxEditorControl_DocumentIndicatorRemoved(s, e.Indicator);
            DocumentIndicatorResized += (s, e) => debugger.Debugger.PSSyntaxEditorControl_DocumentIndicatorResized(s, e.Indicator);
            DocumentIndicatorAdded += (s, e) => debugger.Debugger.PSSyntaxEditorControl_DocumentIndicatorAdded(s, e.Indicator);

            Initialize();
        }

        /// <summary>
        /// Because this method hides the base one with "new", a call through a base-typed reference
        /// runs only base.Initialize and does not load the language file.
        /// </summary>
        public new void Initialize()
        {
            base.Initialize();
            // Set script language xml, the XML file needs to be deployed with the PowerGUI Addon
            string xmlPath = Path.Combine(_powerGui.InstallPath, "PowerShellSyntax.xml");
            Document.LoadLanguageFromXml(xmlPath, 0);
        }


        public void ShowSnippetSelector()
        {
            if (ReadOnly) return;
            string wordBeforeCaret = Document.GetWordText(Caret.Offset);
            // The snippet folder is rebuilt on every call from the snippets directory under the
            // install path, and the popup lists only expansion snippets.
            var snippetFolder = new CodeSnippetFolder("Root", Path.Combine(_powerGui.InstallPath, "snippets"));
            IntelliPrompt.CodeSnippets.ShowInsertSnippetPopup(Caret.Offset, "Insert snippet", snippetFolder, CodeSnippetTypes.Expansion);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.Control && !e.Alt && e.KeyCode == Keys.I)
            {
                ShowSnippetSelector();
            } else {

                base.OnKeyDown(e);
            }
        }

        /// <summary>
        /// Whichever wrapper received focus last becomes the debugger's current editor.
        /// </summary>
        private void _psControl_GotFocus(object sender, EventArgs e)
        {
            _powerGui.Debugger.CurrentEditor = this;
        }

        public Guid Id
        {
            get { return _id; }
            private set { _id = value; }
        }

        public string FileName
        {
            get { return Document.Filename ;}
        }

        public Encoding DocumentEncoding
        {
            get { return _encoding;}
            set { _encoding = value; }
        }

        public void LoadFile(string filename)
        {
            // The encoding returned by the base load is stored so later saves write the file back
            // in the same encoding. Until a file is loaded or the property is set, no encoding is
            // stored.
            DocumentEncoding = base.LoadFile(filename);
        }

        public void SaveFile()
        {
            base.SaveFile(DocumentEncoding, true);
        }

        public void SaveFile(string filename)
        {
            base.SaveFile(filename, DocumentEncoding);
        }

        public Control EditorControl
        {
            get { return this; }
        }
        public void ShowPrintDialog()
        {
            Print();
        }

        public void ShowPageSetupForm()
        {
            ShowPageSetupForm(this);
        }

        public IEditorFontAndColors FontAndColors
        {
            get { return _fontsAndColors; }
        }
    }

    /// <summary>
    /// Each property reads the wrapped position on every access, and the internal constructor lets
    /// only this assembly create instances.
    /// </summary>
    public class ScriptPosition : IScriptPosition
    {
        private SEPosition _se;

        internal ScriptPosition(SEPosition se)
        {
            _se = se;
        }

        public string FileName
        {
            get { return _se.Document.Filename; }
        }
        public int Line
        {
            get { return _se.Line; }
        }
        public int Column
        {
            get { return _se.Column; }
        }
        public int Offset
        {
            get { return _se.Offset; }
        }
    }
}
