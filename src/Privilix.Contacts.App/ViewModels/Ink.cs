namespace Privilix.Contacts.App.ViewModels;

/// <summary>Brushes from the app's resources, by key.</summary>
internal static class Ink
{
    /// <summary>
    /// The cast throws if the key is missing or is not a brush, so every key passed here must exist as a
    /// brush in the app resources.
    /// </summary>
    public static Microsoft.UI.Xaml.Media.Brush Res(string key) =>
        (Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources[key];
}
