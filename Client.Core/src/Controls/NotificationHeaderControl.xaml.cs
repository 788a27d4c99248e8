namespace Client.Core.Controls;

using System.Windows.Controls;

/// <summary>
/// Interaction logic for NotificationHeaderControl.xaml
/// </summary>
public partial class NotificationHeaderControl : UserControl {
    public NotificationHeaderControl() {
        // Loads the XAML and assigns the Title field; Title is null before this.
        InitializeComponent();
    }
}
