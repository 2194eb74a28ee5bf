/*
 * Code-behind of the Avalonia main window; it only loads its XAML.
 */
using Avalonia.Controls;

namespace Zensalin.CommandCenter.App.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }
}
