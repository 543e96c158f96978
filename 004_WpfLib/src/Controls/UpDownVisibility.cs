namespace WpfLib.Controls
{
    /// <summary>
    /// When the spinner of a FilteredEditBox shows. Visible is the default.
    /// </summary>
    public enum UpDownVisibility
    {
        Visible = 0,
        OnMouseOver = 1,
    }
}
