using System.Windows;

namespace RenleVel.App.Views;

/// <summary>The main window: prompt bar, timeline and the page of the step; its DataContext is the MainViewModel.</summary>
public partial class MainWindow : Window
{
    public MainWindow()
    {
        // Everything shown comes from the XAML and its DataContext. This class adds no behaviour.
        InitializeComponent();
    }
}
