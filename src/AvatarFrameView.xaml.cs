/*
 * Code-behind for a user control that exposes an identity, avatar address, stream address and two
 * sizes as dependency properties so its markup and callers can bind to them. None of the
 * properties registers a change callback, so no code here runs when they change.
 */
using System.Windows;
using System.Windows.Controls;

namespace FenvaTra;

public partial class AvatarFrameView : UserControl
{
    public static readonly DependencyProperty IdentityProperty =
        DependencyProperty.Register(nameof(Identity), typeof(string), typeof(AvatarFrameView));
    public static readonly DependencyProperty AvatarUrlProperty =
        DependencyProperty.Register(nameof(AvatarUrl), typeof(string), typeof(AvatarFrameView));
    public static readonly DependencyProperty StreamUrlProperty =
        DependencyProperty.Register(nameof(StreamUrl), typeof(string), typeof(AvatarFrameView));
    /// <summary>
    /// The default frame of 48 is 4 units wider than the default image of 44.
    /// </summary>
    public static readonly DependencyProperty FrameDiameterProperty =
        DependencyProperty.Register(nameof(FrameDiameter), typeof(double), typeof(AvatarFrameView), new PropertyMetadata(48d));
    public static readonly DependencyProperty ImageDiameterProperty =
        DependencyProperty.Register(nameof(ImageDiameter), typeof(double), typeof(AvatarFrameView), new PropertyMetadata(44d));

    public AvatarFrameView() { InitializeComponent(); }

    public string Identity { get => (string)GetValue(IdentityProperty); set => SetValue(IdentityProperty, value); }
    public string? AvatarUrl { get => (string?)GetValue(AvatarUrlProperty); set => SetValue(AvatarUrlProperty, value); }
    public string? StreamUrl { get => (string?)GetValue(StreamUrlProperty); set => SetValue(StreamUrlProperty, value); }
    public double FrameDiameter { get => (double)GetValue(FrameDiameterProperty); set => SetValue(FrameDiameterProperty, value); }
    public double ImageDiameter { get => (double)GetValue(ImageDiameterProperty); set => SetValue(ImageDiameterProperty, value); }
}
