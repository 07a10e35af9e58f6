using Privilix.Contacts.Model;

namespace Privilix.Contacts.App.ViewModels;

/// <summary>
/// The outcome of an edit: the <see cref="Saved"/> contact (null when nothing changed) and whether the
/// whole contact should be <see cref="Delete"/>d.
/// </summary>
public sealed record EditOutcome(Contact? Saved, bool Delete)
{
    /// <summary>No change and no delete.</summary>
    public static readonly EditOutcome None = new(null, false);
}
