// Stand-in for the syntax editor library of the editor program: a document over a plain WinForms
// text box, its caret, breakpoint indicators and the code snippet popup.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using Quest.PowerGUI.ScriptEditor.Shared;

namespace ActiproSoftware.SyntaxEditor
{
    public class Document
    {
        private string _text = string.Empty;

        internal PSSyntaxEditorControl Owner { get; set; }

        public string Filename { get; set; }

        public bool LineModificationMarkingEnabled { get; set; }

        public string LanguageKey { get; private set; }

        public List<Indicator> Indicators { get; } = new List<Indicator>();

        public string Text
        {
            get { return Owner != null ? Owner.Text : _text; }
            set { if (Owner != null) Owner.Text = value; else _text = value; }
        }

        /// <summary>
        /// Reads the language definition; a missing or malformed file throws.
        /// </summary>
        public void LoadLanguageFromXml(string path, int encryptionKey)
        {
            // The encryption key is ignored and only the root element's Key attribute is kept, so
            // the document gets no lexer or highlighting. The library's method instead loads the
            // whole language definition and makes it the document's language.
            LanguageKey = (string)XDocument.Load(path).Root.Attribute("Key");
        }

        public string GetWordText(int offset)
        {
            string text = Text;
            int start = Math.Min(offset, text.Length), end = start;
            while (start > 0 && IsWordChar(text[start - 1])) start--;
            while (end < text.Length && IsWordChar(text[end])) end++;
            return text.Substring(start, end - start);
        }

        private static bool IsWordChar(char c)
        {
            return char.IsLetterOrDigit(c) || c == '_' || c == '-' || c == '$';
        }

        /// <summary>
        /// One-based line that holds the offset.
        /// </summary>
        public int LineAt(int offset)
        {
            string text = Text;
            return text.Take(Math.Min(offset, text.Length)).Count(c => c == '\n') + 1;
        }

        /// <summary>
        /// Offset at which a one-based line starts.
        /// </summary>
        public int OffsetOfLine(int line)
        {
            string text = Text;
            int offset = 0;
            for (int i = 1; i < line && offset < text.Length; i++)
            {
                int next = text.IndexOf('\n', offset);
                if (next < 0) return text.Length;
                offset = next + 1;
            }
            return offset;
        }

        public void AddIndicator(Indicator indicator)
        {
            Indicators.Add(indicator);
            Owner?.OnDocumentIndicatorAdded(indicator);
        }

        public void RemoveIndicator(Indicator indicator)
        {
            Indicators.Remove(indicator);
            Owner?.OnDocumentIndicatorRemoved(indicator);
        }
    }

    /// <summary>
    /// A breakpoint mark on a one-based line.
    /// </summary>
    public class Indicator
    {
        public Indicator(int line)
        {
            Line = line;
        }

        public int Line { get; private set; }
    }

    public class IndicatorEventArgs : EventArgs
    {
        public IndicatorEventArgs(Indicator indicator)
        {
            Indicator = indicator;
        }

        public Indicator Indicator { get; private set; }
    }

    public class Caret
    {
        private readonly TextBox _owner;

        internal Caret(TextBox owner)
        {
            _owner = owner;
        }

        public int Offset
        {
            get { return _owner.SelectionStart; }
            set { _owner.SelectionStart = value; }
        }
    }

    public enum CodeSnippetTypes
    {
        Expansion,
        SurroundsWith
    }

    /// <summary>
    /// The code snippets of the .snippet files in a folder.
    /// </summary>
    public class CodeSnippetFolder
    {
        public CodeSnippetFolder(string name, string path)
        {
            Name = name;
            Snippets = Directory.Exists(path)
                ? Directory.GetFiles(path, "*.snippet").OrderBy(f => f).Select(CodeSnippet.Load).ToList()
                : new List<CodeSnippet>();
        }

        public string Name { get; private set; }

        public List<CodeSnippet> Snippets { get; private set; }
    }

    public class CodeSnippet
    {
        public string Title { get; private set; }

        public string Code { get; private set; }

        internal static CodeSnippet Load(string file)
        {
            XElement root = XDocument.Load(file).Root;
            Func<string, string> value = name => root.Descendants().First(e => e.Name.LocalName == name).Value;
            return new CodeSnippet { Title = value("Title"), Code = value("Code") };
        }
    }

    public class IntelliPrompt
    {
        internal IntelliPrompt(TextBox owner)
        {
            CodeSnippets = new CodeSnippetPrompt(owner);
        }

        public CodeSnippetPrompt CodeSnippets { get; private set; }
    }

    public class CodeSnippetPrompt
    {
        private readonly TextBox _owner;

        internal CodeSnippetPrompt(TextBox owner)
        {
            _owner = owner;
        }

        /// <summary>
        /// The popup last shown; choosing one of its items inserts that snippet.
        /// </summary>
        public ContextMenuStrip Popup { get; private set; }

        /// <summary>
        /// The types argument is ignored, so every snippet in the folder is listed. Picking one
        /// inserts its Code text as written, placeholders included. The library's popup lists only
        /// snippets of the requested types and turns declared literals into editable fields.
        /// </summary>
        public void ShowInsertSnippetPopup(int offset, string title, CodeSnippetFolder folder, CodeSnippetTypes types)
        {
            Popup = new ContextMenuStrip { Text = title };
            foreach (CodeSnippet snippet in folder.Snippets)
            {
                CodeSnippet chosen = snippet;
                Popup.Items.Add(chosen.Title, null, (s, e) =>
                {
                    _owner.Text = _owner.Text.Insert(offset, chosen.Code);
                    _owner.SelectionStart = offset + chosen.Code.Length;
                });
            }
            Popup.Show(_owner, _owner.GetPositionFromCharIndex(Math.Max(0, Math.Min(offset, _owner.TextLength - 1))));
        }
    }
}
