/*
 * Avalonia user control whose content is defined by its paired markup.
 */
using Avalonia.Controls;

namespace Zensalin.CommandCenter.App.Views;

public partial class ModuleDetailView : UserControl
{
    public ModuleDetailView()
    {
        // Loads that markup, so child controls exist before anything uses them.
        InitializeComponent();
    }
}
