namespace SevenZipAIWin11RCM.ShellExt;

/// <summary>从 7-Zip 菜单里读出的一个条目。id 是 IContextMenu 的命令偏移。</summary>
public sealed record MenuNode(string Text, int Id, IReadOnlyList<MenuNode> Children)
{
    /// <summary>
    /// Decides ECF_HASSUBCOMMANDS and whether an enumerator is returned.
    /// </summary>
    public bool HasChildren => Children.Count > 0;
}
