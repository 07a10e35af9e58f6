namespace Privilix.Contacts.App.Views;

/// <summary>One stat tile inside a <see cref="ConfirmSpec"/> snapshot.</summary>
public sealed record ConfirmStat(
    long Value,
    string Label,
    Func<long, string> Format,
    string Tone = "");

/// <summary>A bulk-action confirmation: a counts snapshot, a preview of affected items,
/// and the destructive scope, so the user approves a precise action instead of a vague prompt.</summary>
public sealed record ConfirmSpec(
    string Glyph,
    string Title,
    IReadOnlyList<ConfirmStat> Stats,
    IReadOnlyList<string> Lines,
    string Primary)
{
    /// <summary>
    /// False unless set at construction.
    /// </summary>
    public bool Danger { get; init; }
    public IReadOnlyList<string> Preview { get; init; } = [];
    /// <summary>
    /// Overflow count that goes with Preview. It is not derived from Preview, so callers set it
    /// themselves; it defaults to 0.
    /// </summary>
    public int More { get; init; }
    public string? Acknowledge { get; init; }
    /// <summary>
    /// Defaults to "Cancel". Like the other members here it is init-only, so it is fixed once the
    /// spec is built.
    /// </summary>
    public string Close { get; init; } = "Cancel";
}
