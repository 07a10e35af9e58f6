using System.ComponentModel;
using Privilix.Contacts.App.Services;
using Privilix.Contacts.App.ViewModels;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;

namespace Privilix.Contacts.App.Views;

/// <summary>The main page: header tiles, contact list and batch action bar.</summary>
public sealed partial class ContactsView
{
    /// <summary>True while the selection is being pushed from the model, so the
    /// list's own change events are ignored.</summary>
    private bool _syncing;

    /// <summary>True while the action bar is showing.</summary>
    private bool _barShown;

    public ContactsView()
    {
        InitializeComponent();

        // The model may raise this off the UI thread, so the list update is queued onto the page's
        // dispatcher.
        ViewModel.SelectionChanged += () => DispatcherQueue.TryEnqueue(SyncSelection);
        ViewModel.PropertyChanged += OnViewModelChanged;

        KeyboardAccelerators.Add(Escape());
        KeyboardAcceleratorPlacementMode = KeyboardAcceleratorPlacementMode.Hidden;
    }

    /// <summary>The shared view model.</summary>
    public MainViewModel ViewModel => App.ViewModel;

    /// <summary>Staggers the blocks in on arriving.</summary>
    public void PlayEntrance() => Motion.Stagger(Body!, ms: 60);

    /// <summary>Puts the caret in the search box, so typing a name just
    /// works.</summary>
    public void FocusSearch() => Search!.Focus(FocusState.Keyboard);

    private KeyboardAccelerator Escape()
    {
        var accelerator = new KeyboardAccelerator { Key = Windows.System.VirtualKey.Escape };
        accelerator.Invoked += (_, e) =>
        {
            // Only handled while something is selected, so Escape still reaches other handlers
            // otherwise.
            if (ViewModel.HasSelection)
            {
                ViewModel.ClearSelectionCommand.Execute(null);
                e.Handled = true;
            }
        };
        return accelerator;
    }

    /// <summary>Shows or hides the selection bar when the model says so.</summary>
    private void OnViewModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(MainViewModel.HasSelection))
        {
            ShowActionBar(ViewModel.HasSelection);
        }
    }

    /// <summary>Shows the selection bar with a light motion, or hides it.</summary>
    private void ShowActionBar(bool show)
    {
        // Guards against replaying the entrance motion when HasSelection is reported again with
        // the same value.
        if (show == _barShown)
        {
            return;
        }

        _barShown = show;
        if (show)
        {
            ActionBar!.Visibility = Visibility.Visible;
            Motion.Enter(ActionBar, delay: 0, y: 40);
        }
        else
        {
            ActionBar!.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>The list's selection changed: tell the model which rows.</summary>
    private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_syncing)
        {
            return;
        }

        ViewModel.UpdateSelection(
            e.AddedItems.OfType<ContactRow>().Select(r => r.Contact),
            e.RemovedItems.OfType<ContactRow>().Select(r => r.Contact));
    }

    /// <summary>Makes the list show the model's selected contacts.</summary>
    private void SyncSelection()
    {
        // Set before touching the list, because DeselectRange and SelectRange raise
        // SelectionChanged and would otherwise feed the list's partial state back into the model.
        _syncing = true;
        try
        {
            // Clears every row first, so rows the model no longer holds are unselected before the
            // model's set is re-applied. With no rows the range is empty.
            List!.DeselectRange(new Microsoft.UI.Xaml.Data.ItemIndexRange(0, (uint)Math.Max(0, ViewModel.Rows.Count)));

            var rows = ViewModel.Rows;
            int start = -1;
            // Runs one index past the end so a run of selected rows reaching the last row still
            // gets closed and applied. Rows 2,3,4 of 5 selected become one SelectRange(2, 3), not
            // three calls.
            for (int i = 0; i <= rows.Count; i++)
            {
                bool sel = i < rows.Count && ViewModel.IsSelectedRow(rows[i]);
                if (sel && start < 0)
                {
                    start = i;
                }
                else if (!sel && start >= 0)
                {
                    List.SelectRange(new Microsoft.UI.Xaml.Data.ItemIndexRange(start, (uint)(i - start)));
                    start = -1;
                }
            }
        }
        finally
        {
            // Reset in finally so a throwing list call cannot leave the page ignoring every later
            // user selection.
            _syncing = false;
        }

        ShowActionBar(ViewModel.HasSelection);
    }

    /// <summary>A stat or format tile was chosen: filter by it.</summary>
    private void OnTile(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement fe && fe.Tag is FilterChip chip)
        {
            ViewModel.ChooseFilterCommand.Execute(chip);
        }
    }

    /// <summary>The open button on a row was pressed.</summary>
    private void OnOpen(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement fe && fe.Tag is ContactRow row)
        {
            ViewModel.EditCommand.Execute(row);
        }
    }

    /// <summary>A contact was double-clicked: open it.</summary>
    private void OnRowDoubleTapped(object sender, DoubleTappedRoutedEventArgs e)
    {
        if (sender is FrameworkElement fe && fe.DataContext is ContactRow row)
        {
            // Marked handled so the double tap does not go on to parent elements after the row
            // opens.
            e.Handled = true;
            ViewModel.EditCommand.Execute(row);
        }
    }

    /// <summary>A letter in the jump-to line was pressed: scroll the list to it.</summary>
    private void OnLetter(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { Tag: string letter })
        {
            // Jumps to the first row with that letter, so the list order decides where it lands; a
            // letter with no row does nothing.
            var row = ViewModel.Rows.FirstOrDefault(r => r.Letter == letter);
            if (row != null)
            {
                List!.ScrollIntoView(row, ScrollIntoViewAlignment.Leading);
            }
        }
    }
}
