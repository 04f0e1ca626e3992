/*
 * Avalonia main window: the constructor publishes itself through Globals, and closing saves
 * settings and then shuts the view model down.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using DragonDrop.ViewModels;
using System;
using DragonDrop.Models;

namespace DragonDrop.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        Globals.winMain = this;
        Globals.winMainInit = true;
    }

    private void OnClosing(object? sender, WindowClosingEventArgs e)
    {
        // Exceptions are only written to the console, so a failed save or shutdown does not stop
        // the window from closing.
        try
        {
            if (DataContext is MainWindowViewModel viewModel)
            {
                viewModel.SaveSettings();
                viewModel.Shutdown();
            }
        }
        catch (Exception ex)
        {
            System.Console.WriteLine(ex);
        }
    }
}
