/*
 * Positional record bundling three strings and two XAML brushes, with member-wise equality.
 */
using Microsoft.UI.Xaml.Media;

namespace Privilix.Contacts.App.Views;

public sealed record Feature(string Glyph, string Name, string Text, Brush Ink, Brush Soft);
