/*
 * Builds a modal WPF window on each call, with a title, wrapped body text and a right-aligned row
 * of buttons, then blocks in ShowDialog until a button closes it or the user dismisses it. Each
 * button's click handler writes its index into a local captured by a closure, and Ask returns that
 * local once the window has closed. Show is Ask with a single button, and it ignores the result.
 */
using System.Windows;
using System.Windows.Controls;

namespace WordPeek;

/// <summary>
/// Dialogs — small styled windows instead of the stock MessageBox.
/// Blocking (ShowDialog), so callers never have to <c>await</c>.
/// </summary>
public static class Dialog
{
    /// <summary>A dialog with a single OK button.</summary>
    public static void Show(string title, string body) => Ask(title, body, "확인");

    /// <summary>A dialog with buttons; returns the index of the one clicked (Esc → the last, -1 if closed).</summary>
    public static int Ask(string title, string body, params string[] buttons)
    {
        // -1 remains when the window closes without a button click, such as through its title-bar
        // close box, or when ShowDialog throws.
        var result = -1;
        var window = new Window
        {
            Title = "WordPeek",
            Width = 440,
            SizeToContent = SizeToContent.Height,
            ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            Topmost = true,
            ShowInTaskbar = false,
            FontFamily = Theme.Ui,
        };
        var panel = new StackPanel { Margin = new Thickness(20, 16, 20, 16) };
        panel.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 15,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 8),
        });
        panel.Children.Add(new TextBlock
        {
            Text = body,
            FontSize = 12.5,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 16),
        });
        var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        for (var i = 0; i < buttons.Length; i++)
        {
            // A for-loop variable is shared across iterations, so without this copy every handler
            // would record buttons.Length.
            var idx = i;
            // The first button answers Enter, and the last answers Esc only when there are two or
            // more buttons. For example, Ask(t, b, "예", "아니요") gives 0 on Enter and 1 on Esc,
            // while with a lone OK button Esc picks nothing.
            var button = new Button
            {
                Content = buttons[i],
                MinWidth = 90,
                Padding = new Thickness(12, 5, 12, 5),
                Margin = new Thickness(8, 0, 0, 0),
                IsDefault = i == 0,
                IsCancel = i == buttons.Length - 1 && buttons.Length > 1,
            };
            button.Click += (_, _) => { result = idx; window.Close(); };
            row.Children.Add(button);
        }
        panel.Children.Add(row);
        window.Content = panel;
        // A failure while showing is logged, not rethrown, so the caller gets -1.
        try { window.ShowDialog(); }
        catch (Exception e) { Log.Write("대화 상자 오류: " + e.Message); }
        return result;
    }
}
