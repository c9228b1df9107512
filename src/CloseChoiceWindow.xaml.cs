/*
 * A small dialog that lets the user cancel, keep running in the background, or exit. The caller
 * reads Choice after the dialog closes.
 */
using System.Windows;
using System.Windows.Input;

namespace CatCompanion.Desktop;

public enum CloseChoice
{
    Cancel,
    Background,
    Exit
}

public partial class CloseChoiceWindow : Window
{
    /// <summary>
    /// Defaults to Cancel, so closing the window by any other means also reports Cancel.
    /// </summary>
    public CloseChoice Choice { get; private set; } = CloseChoice.Cancel;

    public CloseChoiceWindow()
    {
        InitializeComponent();
    }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove is only valid while the left button is held down, so the check avoids calling
        // it at any other time.
        if (e.ButtonState == MouseButtonState.Pressed)
            DragMove();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        Choice = CloseChoice.Cancel;
        // Setting DialogResult on a modal window closes it, and ShowDialog then returns this
        // value.
        DialogResult = false;
    }

    private void Background_Click(object sender, RoutedEventArgs e)
    {
        Choice = CloseChoice.Background;
        DialogResult = true;
    }

    private void Exit_Click(object sender, RoutedEventArgs e)
    {
        Choice = CloseChoice.Exit;
        DialogResult = true;
    }
}
