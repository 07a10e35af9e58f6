using Privilix.Contacts.App.ViewModels;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Privilix.Contacts.App.Views;

/// <summary>My cloud: sign in, create or recover it, save the open contacts, and open or delete saved versions.</summary>
public sealed partial class CloudView : UserControl
{
    public CloudView()
    {
        InitializeComponent();
    }

    public MainViewModel ViewModel => App.ViewModel;

    public static bool Not(bool value) => !value;

    private void OnOpenVersion(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { Tag: CloudRow row }) ViewModel.OpenFromCloudCommand.Execute(row);
    }

    private void OnDeleteVersion(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { Tag: CloudRow row }) ViewModel.DeleteCloudVersionCommand.Execute(row);
    }
}
