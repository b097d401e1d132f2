using System.Windows;
using System.Windows.Controls;

using Wheel.Conversion;

namespace Wheel.Tools.Editors;

/// <summary>
/// Asks for the password a PDF should have (or the one it has), then hands it to the tool.
/// <para>
/// The show-the-password checkbox swaps between a password box and a text box that share the
/// same place on the window — the type-it-twice field is the one people get wrong, and making
/// it readable is the whole point of that checkbox. The two fields are copied across on each
/// switch, so flicking it never loses a character.
/// </para>
/// </summary>
public partial class PasswordWindow
{
    readonly bool _locking;
    readonly IReadOnlyList<string> _files;
    readonly Action<string> _apply;

    public PasswordWindow(bool locking, IReadOnlyList<string> files, Action<string> apply)
    {
        InitializeComponent();
        _locking = locking;
        _files = files;
        _apply = apply;

        // A single file is named; a batch is described by its count.
        var name = files.Count == 1 ? Path.GetFileName(files[0]) : $"{files.Count} PDFs";
        Title = locking ? "Add a password" : "Remove the password";
        Header.Text = Title;
        SubHeader.Text = locking
            ? $"{name} will be saved as a copy that asks for this password before it opens."
            : $"Type the password that opens {name}. A copy without the password will be saved; the original stays locked.";
        ApplyButton.Content = locking ? "Lock" : "Unlock";
        ConfirmRow.Visibility = locking ? Visibility.Visible : Visibility.Collapsed;
        Warning.Visibility = locking ? Visibility.Visible : Visibility.Collapsed;

        Loaded += (_, _) => Password.Focus();
    }

    bool Showing => ShowBox.IsChecked == true;

    /// The password, wherever the checkbox currently is.
    string Typed => Showing ? PasswordShown.Text : Password.Password;
    string TypedAgain => Showing ? ConfirmShown.Text : Confirm.Password;

    void OnChanged(object sender, RoutedEventArgs e)
    {
        Error.Visibility = Visibility.Collapsed;
        // Locking needs both fields filled. Unlocking hides the second field, so only the first
        // counts.
        ApplyButton.IsEnabled = Typed.Length > 0 && (!_locking || TypedAgain.Length > 0);
    }

    void OnShow(object sender, RoutedEventArgs e)
    {
        // Click fires after the checkbox has toggled, so Showing is already the new state. Copy
        // from the pair being hidden into the pair about to show.
        if (Showing)
        {
            PasswordShown.Text = Password.Password;
            ConfirmShown.Text = Confirm.Password;
        }
        else
        {
            Password.Password = PasswordShown.Text;
            Confirm.Password = ConfirmShown.Text;
        }

        Password.Visibility = Confirm.Visibility = Showing ? Visibility.Collapsed : Visibility.Visible;
        PasswordShown.Visibility = ConfirmShown.Visibility = Showing ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Checks the password against the file before handing it over, so a typo is caught here
    /// rather than as a failed job. Only the first file is checked — the rest are taken to
    /// share its password.
    /// </summary>
    void OnApply(object sender, RoutedEventArgs e)
    {
        // Read once, so the match check and the handed-over value are the same string.
        var password = Typed;

        if (_locking && password != TypedAgain)
        {
            ShowError("The two passwords don't match.");
            return;
        }

        // Only unlocking is checked against the file, because a new password has nothing to match
        // yet.
        if (!_locking)
        {
            try
            {
                // Checked before the password itself, so a file with no open password gets its own
                // message rather than "isn't right".
                if (!PdfPasswords.NeedsPassword(_files[0]))
                {
                    ShowError(Path.GetFileName(_files[0]) + " doesn't have an open password, so there's nothing to remove.");
                    return;
                }
                if (!PdfPasswords.PasswordOpens(_files[0], password))
                {
                    ShowError("That password isn't right. Check Caps Lock and try again.");
                    return;
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                ShowError(Path.GetFileName(_files[0]) + " couldn't be read.");
                return;
            }
        }

        _apply(password);
        Close();
    }

    void ShowError(string message)
    {
        Error.Text = message;
        Error.Visibility = Visibility.Visible;
    }

    void OnCancel(object sender, RoutedEventArgs e) => Close();
}
