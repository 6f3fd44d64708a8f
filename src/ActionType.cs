namespace PluginDTE.SymLink
{
    /// <summary>
    /// What is made at the destination of each selected external file.
    /// </summary>
    public enum ActionType
    {
        SymLink,
        HardLink,
        Copy,
    }
}
