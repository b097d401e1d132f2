/*
 * Keeps its own copy of the file list, which the up, down and remove handlers change in place
 * before Refresh redraws the numbered list. Apply passes the current order to the caller's
 * callback and closes the dialog, while cancel closes it without calling back.
 */
using System.Windows;
using System.Windows.Controls;

namespace Wheel.Tools.Editors;

/// <summary>
/// A small reorder dialog: the files listed in the order they'll be used, with up and down
/// buttons.
/// </summary>
public partial class OrderWindow
{
    readonly List<string> _files;
    readonly Action<IReadOnlyList<string>> _apply;

    public OrderWindow(string title, string explanation, string action,
        IReadOnlyList<string> files, Action<IReadOnlyList<string>> apply)
    {
        InitializeComponent();
        Title = title;
        Header.Text = title;
        SubHeader.Text = explanation;
        ApplyButton.Content = action;
        _files = files.ToList();
        _apply = apply;
        Refresh(0);
    }

    void Refresh(int select)
    {
        // The numbers are 1-based positions taken from the index, so each change rebuilds them.
        Items.ItemsSource = _files.Select((f, i) => $"{i + 1}.  {Path.GetFileName(f)}").ToList();
        // Keeps the selection in range after a removal: removing index 2 of three leaves two
        // items, so index 1 is selected.
        Items.SelectedIndex = Math.Min(select, _files.Count - 1);
        ApplyButton.IsEnabled = _files.Count >= 2;
    }

    void Move(int by)
    {
        int i = Items.SelectedIndex, j = i + by;
        // Ignores the move when nothing is selected or when it would pass either end, such as
        // moving the first row up (j = -1).
        if (i < 0 || j < 0 || j >= _files.Count) return;
        (_files[i], _files[j]) = (_files[j], _files[i]);
        Refresh(j);
    }

    void OnMoveUp(object sender, RoutedEventArgs e) => Move(-1);
    void OnMoveDown(object sender, RoutedEventArgs e) => Move(1);

    void OnRemove(object sender, RoutedEventArgs e)
    {
        int i = Items.SelectedIndex;
        if (i < 0 || _files.Count <= 2) return; // it needs at least two left

        _files.RemoveAt(i);
        Refresh(i);
    }

    void OnApply(object sender, RoutedEventArgs e)
    {
        // Hands over a copy rather than the list this dialog edits.
        _apply(_files.ToList());
        Close();
    }

    void OnCancel(object sender, RoutedEventArgs e) => Close();
}
