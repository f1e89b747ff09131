namespace PowerGui.AddOn.Interfaces
{
    /// <summary>
    /// Font and colors of an editor instance.
    /// </summary>
    public interface IEditorFontAndColors
    {
    }
}
