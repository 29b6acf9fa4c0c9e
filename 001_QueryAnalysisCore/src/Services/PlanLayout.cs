using System.Runtime.CompilerServices;
using QueryAnalysis.Core.Models;

namespace QueryAnalysis.Core.Services;

/// <summary>
/// Pure, testable layout math for the graphical execution plan: leaf-up positioning
/// (children to the right of their parent, each parent centred on its children's rows),
/// per-node sizing, and Pasteboard-style arrow thickness from row counts.
/// </summary>
public static class PlanLayout
{
    public const double NodeWidth = 230, NodeHeight = 78, LevelGap = 70, SiblingGap = 18, Margin = 20;

    public static PlanDiagram Build(IEnumerable<PlanOperator> roots)
    {
        var diagram = new PlanDiagram();
        var list = (roots ?? Array.Empty<PlanOperator>()).ToList();
        if (list.Count == 0) return diagram;
        var nodes = new List<PlanNodeLayout>();
        var edges = new List<PlanEdgeLayout>();
        var byOperator = new Dictionary<PlanOperator, PlanNodeLayout>();
        int nextRow = 0;

        double Place(PlanOperator op, int depth)
        {
            double row;
            // Leaves take consecutive rows in depth-first order, which keeps sibling subtrees from
            // overlapping.
            if (op.Children.Count == 0) row = nextRow++;
            else
            {
                var childRows = op.Children.Select(c => Place(c, depth + 1)).ToList();
                // A parent sits midway between its first and last child rows, so children on rows
                // 0 and 2 put it on row 1, and two children on rows 0 and 1 put it on row 0.5.
                row = (childRows.Min() + childRows.Max()) / 2.0;
            }
            // Each depth step moves right by 300, so depth 2 starts at X = 620.
            var node = new PlanNodeLayout { Operator = op, X = Margin + depth * (NodeWidth + LevelGap), Y = Margin + row * (NodeHeight + SiblingGap), Width = NodeWidth, Height = NodeHeight };
            nodes.Add(node);
            byOperator[op] = node;
            return row;
        }

        foreach (var root in list)
        {
            Place(root, 0);
            // Skipping a row after each root leaves a blank row between separate trees.
            nextRow++;
        }

        foreach (var (op, _) in byOperator)
            foreach (var child in op.Children)
                if (byOperator.TryGetValue(child, out var childNode))
                    edges.Add(new PlanEdgeLayout { From = childNode, To = byOperator[op], Rows = child.ActualRowsPerExecution ?? (child.EstimatedRows > 0 ? child.EstimatedRows : null), RowsAreActual = child.ActualRowsPerExecution.HasValue });

        return new PlanDiagram
        {
            Nodes = nodes,
            Edges = edges,
            Width = nodes.Count == 0 ? 0 : nodes.Max(n => n.X + n.Width) + Margin,
            Height = nodes.Count == 0 ? 0 : nodes.Max(n => n.Y + n.Height) + Margin,
        };
    }

    // Pasteboard-style proportionality, kept deliberately simple and documented: a 10x
    // rows increase adds 1pt to the arrow, clamped to [1, 12].
    public static double ArrowThickness(double? rows) =>
        rows is null or <= 0 ? 1.0 : Math.Clamp(1.0 + Math.Log10(rows.Value), 1.0, 12.0);
}
