using System.Linq;

// The battle report's paragraph joiner.
public partial class BattleReportWindow
{
    /// <summary>The paragraphs: present pieces joined by a space each.</summary>
    internal static string Join(params string[] parts) => string.Join(" ", parts.Where(p => p != "").Select(p => p.Trim()));
}
