/*
 * Top-level window whose constructor only loads the content declared in its XAML.
 */
using Avalonia.Controls;
using LINTag_Capture.Configuration;

namespace LINTag_Capture.Views;

public partial class MainWindow : Window
{
    public MainWindow ()
    {
        InitializeComponent();

	}
}
