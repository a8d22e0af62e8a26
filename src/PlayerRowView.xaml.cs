/*
 * Code-behind for a user control that loads its markup in the constructor and exposes a bool
 * dependency property, RoomMode, which defaults to false.
 */
using System.Windows;
using System.Windows.Controls;

namespace FenvaTra;

public partial class PlayerRowView : UserControl
{
    public static readonly DependencyProperty RoomModeProperty = DependencyProperty.Register(
        nameof(RoomMode), typeof(bool), typeof(PlayerRowView), new PropertyMetadata(false));

    public bool RoomMode
    {
        get => (bool)GetValue(RoomModeProperty);
        set => SetValue(RoomModeProperty, value);
    }

    public PlayerRowView() => InitializeComponent();
}
