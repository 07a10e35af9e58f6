namespace Privilix.Contacts.App.ViewModels;

/// <summary>The dashboard's eight screens.</summary>
public enum Section
{
    /// <summary>The first screen.</summary>
    Home,
    /// <summary>Everyone in the file.</summary>
    Contacts,
    /// <summary>Tidying the data.</summary>
    Clean,
    /// <summary>The numbers.</summary>
    Analysis,
    /// <summary>Writing it back out.</summary>
    Export,
    /// <summary>The app's own settings.</summary>
    Settings,
    /// <summary>Accounts.</summary>
    Cloud,
    /// <summary>Plain-English help.</summary>
    About,
}
