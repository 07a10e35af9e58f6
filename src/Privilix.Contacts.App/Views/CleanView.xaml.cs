using Privilix.Contacts.App.Services;
using Privilix.Contacts.App.ViewModels;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Privilix.Contacts.App.Views;

/// <summary>
/// The "clean it up" step. One step, three sections: the problems we found, the
/// duplicates to sort out, then one button that applies all the fixes. Each part
/// only shows itself when there is something for it.
/// </summary>
public sealed partial class CleanView : UserControl
{
    /// <summary>
    /// InitializeComponent must run before ViewModel is read, since the x:Bind paths in the markup
    /// resolve against it.
    /// </summary>
    public CleanView() => InitializeComponent();

    /// <summary>
    /// Every view shares the one App.ViewModel, so a fix applied here shows in the other steps too.
    /// </summary>
    public MainViewModel ViewModel => App.ViewModel;

    /// <summary>Plays the entrance: all cards in this view arrive one at a time.</summary>
    public void PlayEntrance() =>
        Motion.Stagger(Body, 70, 0);

    // Each row carries its action's target in Tag, and its plain English reason
    // next to the action. Clicking the button applies exactly the listed fix.
    private void OnFix(object sender, RoutedEventArgs e)
    {
        // Tag holds the row's own data item; a sender without a ProblemCard in Tag does nothing.
        if (sender is FrameworkElement { Tag: ProblemCard card })
            ViewModel.ApplyFixCommand.Execute(card);
    }

    private void OnShow(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { Tag: ProblemCard card })
            ViewModel.ShowProblemContactsCommand.Execute(card);
    }

    private void OnMerge(object sender, RoutedEventArgs e)
    {
        // Merges only the card in Tag, not every duplicate listed.
        if (sender is FrameworkElement { Tag: DuplicateCard card })
            ViewModel.MergeOneCommand.Execute(card);
    }

    private void OnNotSame(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { Tag: DuplicateCard card })
            ViewModel.NotSameCommand.Execute(card);
    }
}
