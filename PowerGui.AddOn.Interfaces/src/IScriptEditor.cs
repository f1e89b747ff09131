using System;
using System.Windows.Forms;

namespace PowerGui.AddOn.Interfaces
{
    /// <summary>
    /// Interface to an editor instance.
    /// </summary>
    public interface IScriptEditor
    {
        /// <summary>
        /// Shows the snippet selector in the editor.
        /// </summary>
        void ShowSnippetSelector();

        /// <summary>
        /// Unique Id of the editor.
        /// </summary>
        Guid Id { get; }
        
        /// <summary>
        /// Filename of this editor instance.
        /// </summary>
        string FileName { get; }

        /// <summary>
        /// Encoding of the current document.
        /// </summary>
        System.Text.Encoding DocumentEncoding { get; set; }

        /// <summary>
        /// Loads the script into the Editor.
        /// </summary>
        /// <param name="filename">Script file name to be loaded.</param>
        void LoadFile(string filename);

        /// <summary>
        /// Saves the editor contents to the FileName visible in the active window.
        /// </summary>
        void SaveFile();

        /// <summary>
        /// Saves the editor contents to a new file other than FileName.
        /// </summary>
        /// <param name="filename">Intended name of the file</param>
        void SaveFile(string filename);

        /// <summary>
        /// Provides access to the base control of the editor.
        /// </summary>
        Control EditorControl { get; }

        /// <summary>
        /// Shows the print dialog for the editor contents.
        /// </summary>
        void ShowPrintDialog();

        /// <summary>
        /// Shows the page setup form for printing.
        /// </summary>
        void ShowPageSetupForm();

        /// <summary>
        /// Gets the editor font and colors for the current editor instance.
        /// </summary>
        IEditorFontAndColors FontAndColors { get; }
    }
}
