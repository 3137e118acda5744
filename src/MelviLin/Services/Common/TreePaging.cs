namespace MelviLin.Services.Common;

/// <summary>
/// Returns a *page of roots plus everything beneath them*, with parents
/// always included. No page ever dangles.
/// </summary>
public static class TreePaging
{
    public static TreePage Page(IReadOnlyList<TreeNode> ordered, int skip, int take)
    {
        var codes = ordered.Select(n => n.Code).ToHashSet();
        var children = ordered
            .Where(n => Parent(n, codes) != null)
            .GroupBy(n => Parent(n, codes)!)
            .ToDictionary(g => g.Key, g => g.ToList());

        // TotalRoots counts every root in the feed, not just those on this page.
        var roots = ordered.Where(n => Parent(n, codes) == null).ToList();
        var page = new TreePage { TotalRoots = roots.Count };
        var seen = new HashSet<string>();

        // A negative skip is treated as zero, and a take below one still returns one root, so a
        // page is never empty while roots remain.
        foreach (var root in roots.Skip(Math.Max(skip, 0)).Take(Math.Max(take, 1)))
            Add(root);

        return page;

        // This walks depth-first, so Ids lists each root followed by its subtree, with siblings in
        // feed order.
        void Add(TreeNode node)
        {
            // Idempotent against cycles in the data.
            if (!seen.Add(node.Code)) return;

            var kids = children.TryGetValue(node.Code, out var k) ? k : null;
            page.Ids.Add(node.Id);
            // This stores the parent's code, not its Id. It is null for roots.
            page.ParentOf[node.Id] = Parent(node, codes);
            if (kids != null) page.WithChildren.Add(node.Id);

            if (kids != null)
                foreach (var child in kids) Add(child);
        }
    }

    /// <summary>
    /// The effective parent within this feed, and nothing else.
    /// A parent code that is missing, equal to the node's own code, or not
    /// present in this feed collapses to "no parent here", so the node is a root.
    /// </summary>
    private static string? Parent(TreeNode n, HashSet<string> codes)
        => n.ParentCode != null && n.ParentCode != n.Code && codes.Contains(n.ParentCode) ? n.ParentCode : null;
}
