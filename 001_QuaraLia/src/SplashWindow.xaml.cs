/*
 * Code-behind for a splash window that only loads its XAML-defined content.
 */
using System.Windows;

namespace QuaraLia;

public partial class SplashWindow : Window
{
    public SplashWindow()
    {
        InitializeComponent();
    }
}
