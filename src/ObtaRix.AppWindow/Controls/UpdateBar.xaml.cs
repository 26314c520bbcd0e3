using System.Windows.Controls;

namespace ObtaRix.AppWindow.Controls;

/// <summary>
/// Notification bar for update status.
/// </summary>
public partial class UpdateBar : UserControl
{
    public UpdateBar()
    {
        // Builds the visual tree declared in this control's XAML markup.
        InitializeComponent();
    }
}
