/*
 * Avalonia user control whose constructor only loads its paired XAML markup.
 */
using Avalonia.Controls;

namespace Zensalin.CommandCenter.App.Views;

public partial class ModuleListView : UserControl
{
    public ModuleListView()
    {
        InitializeComponent();
    }
}
