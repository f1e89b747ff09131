using PowerGui.AddOn.Interfaces;

namespace PowerGui.AddOn.Impl
{
    /// <summary>
    /// Font and colors of one editor.
    /// </summary>
    public class EditorFontsAndColors : IEditorFontAndColors
    {
        private readonly PsControlWrapper _editor;

        internal EditorFontsAndColors(PsControlWrapper editor)
        {
            _editor = editor;
        }
    }
}
