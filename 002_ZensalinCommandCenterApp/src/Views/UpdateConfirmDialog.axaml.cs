using Avalonia.Controls;
using Avalonia.Interactivity;

namespace Zensalin.CommandCenter.App.Views;

public partial class UpdateConfirmDialog : Window
{
    /// <summary>Designer-Default-Ctor — den XAML-Loader ruft den parameterlosen Ctor.</summary>
    public UpdateConfirmDialog()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Bequemer Ctor mit Titel + Body; setzt DataContext, weil wir den
    /// bestehenden {Binding Title} / {Binding Body}-Stil benutzen.
    /// </summary>
    public UpdateConfirmDialog(string title, string body) : this()
    {
        // The anonymous object only works because the XAML disables compiled bindings, so Title
        // and Body resolve by reflection.
        DataContext = new { Title = title, Body = body };
    }

    /// <summary>
    /// The value passed to Close becomes the ShowDialog result; true starts the update.
    /// </summary>
    private void Ok_Click(object? s, RoutedEventArgs e) => Close(true);
    private void Cancel_Click(object? s, RoutedEventArgs e) => Close(false);
}
