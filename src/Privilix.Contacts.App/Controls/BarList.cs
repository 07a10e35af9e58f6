/*
 * Shows a collection of SliceRow items as a vertical list of rows, each with a name, a
 * proportional bar and a count. Replacing Items moves the CollectionChanged subscription from the
 * old collection to the new one. A replaced collection and any change inside the current one both
 * lead to Build, which throws away every row and makes them again from scratch. Brushes are looked
 * up in the app resources by key, so each fixed key and each item's InkKey must name a Brush
 * there.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using Privilix.Contacts.App.ViewModels;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Privilix.Contacts.App.Controls;

/// <summary>One row per slice: its name, a bar as long as its <see cref="SliceRow.Fraction"/>, and its count.</summary>
public sealed class BarList : UserControl
{
    /// <summary>
    /// Changed runs only when Items is replaced; changes inside the collection reach Build through
    /// OnItemsChanged instead.
    /// </summary>
    public static readonly DependencyProperty ItemsProperty =
        DependencyProperty.Register(nameof(Items), typeof(ObservableCollection<SliceRow>), typeof(BarList), new PropertyMetadata(null, Changed));

    private readonly StackPanel _rows = new() { Spacing = 8 };

    public BarList() => Content = _rows;

    public ObservableCollection<SliceRow>? Items
    {
        get => (ObservableCollection<SliceRow>?)GetValue(ItemsProperty);
        set => SetValue(ItemsProperty, value);
    }

    private static void Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var list = (BarList)d;
        // Unhooking the old collection stops it from rebuilding this control after it has been
        // replaced.
        if (e.OldValue is ObservableCollection<SliceRow> old) old.CollectionChanged -= list.OnItemsChanged;
        if (e.NewValue is ObservableCollection<SliceRow> now) now.CollectionChanged += list.OnItemsChanged;
        list.Build();
    }

    private void OnItemsChanged(object? sender, NotifyCollectionChangedEventArgs e) => Build();

    private static Brush Res(string key) => (Brush)Application.Current.Resources[key];

    /// <summary>
    /// A null Items leaves the list empty, because the loop runs over an empty collection.
    /// </summary>
    private void Build()
    {
        _rows.Children.Clear();
        foreach (var item in Items ?? [])
        {
            var row = new Grid { ColumnSpacing = 12 };
            // The name column is a fixed 140 pixels, the bar takes the rest of the width, and the
            // count column is as wide as its text.
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(140) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.Children.Add(new TextBlock { Text = item.Name, Foreground = Res("XgInkBrush"), TextTrimming = TextTrimming.CharacterEllipsis });
            var bar = new Grid { VerticalAlignment = VerticalAlignment.Center, Height = 8 };
            // The two star columns split the bar in the ratio Fraction to 1 − Fraction, so 0.25
            // fills the first quarter with the Border, which sits in column 0. The 0.001 floor
            // keeps both weights above zero, so a fraction of 0 or 1 still gives a nearly empty or
            // nearly full bar.
            bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Max(0.001, item.Fraction), GridUnitType.Star) });
            bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Max(0.001, 1 - item.Fraction), GridUnitType.Star) });
            bar.Children.Add(new Border { CornerRadius = new CornerRadius(4), Background = Res(item.InkKey) });
            Grid.SetColumn(bar, 1);
            row.Children.Add(bar);
            var count = new TextBlock { Text = item.CountText, Foreground = Res("XgInk2Brush") };
            Grid.SetColumn(count, 2);
            row.Children.Add(count);
            _rows.Children.Add(row);
        }
    }
}
