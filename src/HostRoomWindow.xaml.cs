/*
 * A dialog that collects a room's name, description, password and maximum player count. The caller
 * reads these through properties after DialogResult is true. ConfigureEdit turns the dialog into
 * an edit form: it fills in the existing values and, for a locked room, adds a "Remove password"
 * checkbox beside the password box. Host_Click checks the trimmed name's length before it closes
 * the dialog.
 */
using System.Windows;
using System.Windows.Controls;

namespace FenvaTra;

public partial class HostRoomWindow : Window
{
    private readonly CheckBox _removePassword = new() { Content = "Remove password", VerticalAlignment = VerticalAlignment.Center };

    public string RoomName => NameBox.Text.Trim();
    public string Description => DescriptionBox.Text.Trim();
    public string Password => PasswordBox.Password;
    /// <summary>
    /// Falls back to 6 when no item is selected or the item's content does not parse as a number.
    /// </summary>
    public int MaxPlayers => int.TryParse((MaximumBox.SelectedItem as ComboBoxItem)?.Content?.ToString(), out int value) ? value : 6;
    public bool RemovePassword => _removePassword.IsChecked == true;

    public HostRoomWindow(string defaultName = "Room 1")
    {
        InitializeComponent();
        WindowTheme.ApplyDarkCaption(this);
        NameBox.Text = string.IsNullOrWhiteSpace(defaultName) ? "Room 1" : defaultName;
        NameBox.SelectAll();
    }

    internal void ConfigureEdit(string description, int maximum, bool locked)
    {
        Title = "Edit Room";
        SubmitButton.Content = "Save";
        NameBox.IsReadOnly = false;
        NameBox.ToolTip = "A unique display name; existing members stay in this room.";
        DescriptionBox.Text = description;
        // The value is clamped to 2–6 and shifted by 2: a maximum of 8 gives index 4, and 1 gives
        // index 0.
        MaximumBox.SelectedIndex = Math.Clamp(maximum, 2, 6) - 2;
        PasswordBox.ToolTip = locked ? "Leave blank to keep the existing password; enter a new password to replace it." : "Leave blank for a public room";

        // Move the unchanged password field into a small two-column row without copying
        // its secret, then reveal the remove choice only for an existing password.
        Grid layout = (Grid)PasswordBox.Parent;
        var passwordRow = new Grid();
        passwordRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        passwordRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // WPF will not add an element that still has a parent, so the box is detached first.
        // Clearing its row and column places it in cell 0,0 of the new grid.
        layout.Children.Remove(PasswordBox);
        PasswordBox.ClearValue(Grid.RowProperty);
        PasswordBox.ClearValue(Grid.ColumnProperty);
        PasswordBox.Margin = new Thickness(0, 5, 8, 5);
        passwordRow.Children.Add(PasswordBox);
        if (locked)
        {
            Grid.SetColumn(_removePassword, 1);
            passwordRow.Children.Add(_removePassword);
        }
        Grid.SetRow(passwordRow, 3);
        Grid.SetColumn(passwordRow, 1);
        layout.Children.Add(passwordRow);
    }

    private void Host_Click(object sender, RoutedEventArgs e)
    {
        // The length is measured after trimming, so a name of only spaces is rejected.
        if (RoomName.Length is < 1 or > 60)
        {
            AppDialog.Show(this, "Enter a room name between 1 and 60 characters.", "Host Room", MessageBoxButton.OK, MessageBoxImage.Warning);
            NameBox.Focus();
            return;
        }
        DialogResult = true;
    }
}
