using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;

namespace Zensalin.CommandCenter.App.Views;

public class ModuleDetailView : UserControl
{
    public ModuleDetailView()
    {
        // Loads the paired markup; without it, the view stays empty.
        InitializeComponent(true);
    }

    [ExcludeFromCodeCoverage]
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            global::Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
        }
    }
}
