namespace WPFCommonControls
{
    /// <summary>The kind of a status message panel.</summary>
    public enum PanelMessageType
    {
        Information,
        Warning,
        Error
    }
}
