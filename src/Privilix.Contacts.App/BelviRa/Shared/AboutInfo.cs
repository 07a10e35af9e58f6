namespace BelviRa.Shared;

/// <summary>
/// What the shared About page shows in one app: name, version, and the
/// sections below it — so the page looks the same everywhere while each app
/// states its own promises and credits its own components.
/// </summary>
/// <remarks>
/// The package version is the single source of truth, so it is passed in
/// rather than guessed — the shared page has no idea what was built.
/// </remarks>
public sealed class AboutInfo
{
    /// <summary>The promise bullets, in the order the page shows them.</summary>
    public IReadOnlyList<string> WhatsNew { get; init; } = Array.Empty<string>();

    /// <summary>Everything used to build the app and who made it, one per card.</summary>
    public IReadOnlyList<AboutComponent> Components { get; init; } = Array.Empty<AboutComponent>();

    /// <summary>The privacy notes, in the order the page shows them.</summary>
    public IReadOnlyList<string> Privacy { get; init; } = Array.Empty<string>();

    /// <summary>The software-licence line shown at the foot of the page.</summary>
    public Func<string>? Licence { get; init; }

    /// <summary>
    /// Asks the web for the newest published release (relative version), or
    /// <c>null</c> when unknown.
    /// </summary>
    public Func<Task<string?>>? CheckForUpdates { get; init; }

    /// <summary>
    /// Platform-specific details shown under Privacy — e.g. the local database
    /// path, which differs per desktop OS. Each item is a paragraph.
    /// </summary>
    public Func<IEnumerable<string>>? Details { get; init; }

    /// <summary>Product name (no maker prefix — the page adds it).</summary>
    public required string Product { get; init; }

    /// <summary>Pure version (no prefix/metadata), e.g. "0.1.2.3".</summary>
    public required string Version { get; init; }

    /// <summary>The one-line summary under the title, e.g. "…on your phone + PC".</summary>
    public required string Tagline { get; init; }

    /// <summary>Window-icon file.</summary>
    public required string IconPath { get; init; }

    /// <summary>Accent for dark gradient / hero highlights (the standard accent).</summary>
    public required Windows.UI.Color Accent { get; init; }

    /// <summary>Brighter accent for headings/links/progress on dark surfaces.</summary>
    public required Windows.UI.Color AccentOnDark { get; init; }
}
