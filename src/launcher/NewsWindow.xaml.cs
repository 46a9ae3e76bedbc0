/*
 * Shows one news article in a window by making it the data context for the XAML bindings, and
 * closes when the close button is clicked.
 */
using System.Windows;
using System.Windows.Interop;
using WpfApplication = System.Windows.Application;

namespace DallaVio.Launcher;

public partial class NewsWindow : Window
{
    public NewsWindow(LauncherNews article)
    {
        InitializeComponent();
        // Bindings in the XAML resolve against this article, so the window shows whatever the
        // passed object holds.
        DataContext = article;
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
