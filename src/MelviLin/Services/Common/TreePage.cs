namespace MelviLin.Services.Common;

/// <summary>
/// One row of a code tree, as fed to TreePaging.Page in display order.
/// </summary>
public class TreeNode
{
    public int Id { get; set; }

    public string Code { get; set; }

    public string ParentCode { get; set; }
}

/// <summary>
/// A page of roots with their subtrees: Ids in display order, the effective parent code of each id
/// (null for roots) and the ids that have children.
/// </summary>
public class TreePage
{
    public int TotalRoots { get; set; }

    public List<int> Ids { get; set; } = new List<int>();

    public Dictionary<int, string> ParentOf { get; set; } = new Dictionary<int, string>();

    public HashSet<int> WithChildren { get; set; } = new HashSet<int>();
}
