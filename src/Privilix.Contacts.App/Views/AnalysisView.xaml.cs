/*
 * A user control that exposes the shared App.ViewModel and supplies static helpers formatting
 * counts as culture-grouped numbers, person or people phrases and a stats summary.
 */
using System.Globalization;
using Privilix.Contacts.Analysis;
using Privilix.Contacts.App.Services;
using Privilix.Contacts.App.ViewModels;
using Microsoft.UI.Xaml.Controls;

namespace Privilix.Contacts.App.Views
{
    public sealed partial class AnalysisView : UserControl
    {
        public AnalysisView()
        {
            InitializeComponent();
        }

        public MainViewModel ViewModel
        {
            get { return App.ViewModel; }
        }

        public void PlayEntrance()
        {
            Motion.Stagger(Body, 80, 0);
        }

        public static string N(int value)
        {
            // "N0" adds group separators and drops decimals, so 12345 becomes "12,345" under
            // en-US.
            return value.ToString("N0", CultureInfo.CurrentCulture);
        }

        public static string People(int groups)
        {
            // Every value except exactly 1 is plural, so 0 gives "0 people".
            if (groups != 1)
            {
                return N(groups) + " people";
            }
            return "1 person";
        }

        public static string Extras(ContactStats stats)
        {
            if (stats != null)
            {
                return $"{N(stats.Emails)} emails · {N(stats.WithPhoto)} with a photo · {N(stats.WithOrganization)} with a company";
            }
            // Null stats gives empty text instead of throwing.
            return string.Empty;
        }
    }
}
