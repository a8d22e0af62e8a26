/*
 * A Grid that draws one emoji picker row, either as a header button or as a line of 42-pixel
 * tiles. Tile images load only while the row is loaded, visible and within 44 pixels of the
 * enclosing ScrollViewer's viewport. Setting Row calls Render, which rebuilds the children,
 * cancels pending loads and queues UpdateViewport. UpdateViewport starts one batch of LoadAsync
 * calls per visit, all sharing one token. Leaving the viewport, unloading or hiding cancels that
 * batch, so the next visit starts a new one.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace FenvaTra;

/// <summary>Live full-picker presenter. Only direct children near the scroll viewport may load work.</summary>
internal sealed class EmojiRowPresenter : Grid
{
    /// <summary>
    /// It is registered under the name "Row"; each value change calls Changed, which rebuilds the
    /// row.
    /// </summary>
    public static readonly DependencyProperty ItemProperty = DependencyProperty.Register(
        nameof(Row), typeof(EmojiPickerRow), typeof(EmojiRowPresenter),
        new PropertyMetadata(null, Changed));
    /// <summary>
    /// One token source per load batch; CancelWork cancels it, disposes it and clears it.
    /// </summary>
    private CancellationTokenSource? _visibleWork;
    private ScrollViewer? _scroll;
    /// <summary>
    /// Set when a batch starts, so repeated scroll events don't start duplicate loads; CancelWork
    /// resets it.
    /// </summary>
    private bool _requested;
    public EmojiRowPresenter()
    {
        // The viewer is looked up on Loaded, when the visual parent chain exists.
        Loaded += (_,_) => {
            _scroll = FindScroll(this);
            if (_scroll is not null) _scroll.ScrollChanged += ViewChanged;
            UpdateViewport();
        };
        Unloaded += (_,_) => {
            if (_scroll is not null) _scroll.ScrollChanged -= ViewChanged;
            _scroll = null; CancelWork();
        };
        IsVisibleChanged += (_,_) => UpdateViewport();
    }
    /// <summary>
    /// Walks up visual parents and returns the nearest ScrollViewer, or null if none is found.
    /// </summary>
    private static ScrollViewer? FindScroll(DependencyObject element)
    {
        for (DependencyObject? current = VisualTreeHelper.GetParent(element);
             current is not null;
             current = VisualTreeHelper.GetParent(current))
            if (current is ScrollViewer scroll) return scroll;
        return null;
    }
    private void ViewChanged(object sender, ScrollChangedEventArgs args) => UpdateViewport();
    /// <summary>
    /// For example, with viewport 400, a row at top -50 with height 42 ends at -8, which is at
    /// least -44, so it counts as near; a row at top 450 is past 444, so it does not.
    /// </summary>
    internal static bool NearViewport(double top, double height, double viewport)
        => top + height >= -44 && top <= viewport + 44;
    private void CancelWork() { _visibleWork?.Cancel(); _visibleWork?.Dispose(); _visibleWork = null; _requested = false; }
    private void UpdateViewport()
    {
        if (!IsLoaded || !IsVisible || Row is null || Row.Header is not null) { CancelWork(); return; }
        // Without a viewer or with zero viewer height, the position test is skipped and loading
        // goes ahead.
        if (_scroll is not null && _scroll.ActualHeight > 0) {
            // This is the row's top-left corner in viewer coordinates, negative once it has
            // scrolled above the top.
            var point = TransformToAncestor(_scroll).Transform(new Point(0,0));
            if (!NearViewport(point.Y, ActualHeight, _scroll.ActualHeight)) { CancelWork(); return; }
        }
        if (_requested) return;
        _requested = true;
        _visibleWork = new CancellationTokenSource();
        // Only tiles whose Tag is an EmojiEntry load here; custom tiles get no Tag.
        foreach (var button in Children.OfType<Button>())
            if (button.Tag is EmojiEntry entry) _ = LoadAsync(button, entry, _visibleWork.Token);
    }
    public EmojiPickerRow? Row
    {
        get => (EmojiPickerRow?)GetValue(ItemProperty);
        set => SetValue(ItemProperty, value);
    }
    private static void Changed(DependencyObject owner, DependencyPropertyChangedEventArgs args)
        => ((EmojiRowPresenter)owner).Render();
    private void Render()
    {
        // Cancelling first stops in-flight loads from writing into buttons that are about to be
        // discarded.
        CancelWork();
        Children.Clear(); ColumnDefinitions.Clear();
        if (Row is null) return;
        if (Row.Header is not null) {
            var label = new TextBlock { Text = Row.Header.ToUpperInvariant(), Foreground = (Brush)Application.Current.FindResource("MutedBrush"), FontSize = 11, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
            var chevron = new TextBlock { Text = Row.Toggle is null ? "" : Row.IsExpanded ? "▾" : "▸", Foreground = (Brush)Application.Current.FindResource("MutedBrush"), FontSize = 15, VerticalAlignment = VerticalAlignment.Center };
            var header = new DockPanel();
            DockPanel.SetDock(chevron, Dock.Right); header.Children.Add(chevron); header.Children.Add(label);
            // With no Toggle, hit testing is off, so the header can't be clicked.
            var button = new Button { Content = header, HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch, Padding = new Thickness(7,7,7,5), Margin = new Thickness(1,4,1,0), Background = Brushes.Transparent, BorderThickness = new Thickness(0), IsHitTestVisible = Row.Toggle is not null };
            if (Row.Toggle is not null) button.Click += (_,_) => Row?.Toggle?.Invoke();
            Children.Add(button); return;
        }
        for (int c = 0; c < Row.Choices.Count; c++) {
            ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var choice = Row.Choices[c];
            var button = new Button { Width=42, Height=42, Padding=new Thickness(5), Margin=new Thickness(1), ToolTip=choice.Name, Style=(Style)Application.Current.FindResource("EmojiTileButton") };
            // Row is read at click time; choice is captured per iteration.
            button.Click += (_,_) => Row?.Select?.Invoke(choice.Value);
            if (choice.CustomSource is not null) button.Content = new Image { Source = CustomEmojiCatalog.GetImage(choice.Value)!, Width=28, Height=28, Stretch=Stretch.Uniform };
            else { button.Content=new Border { Width=28, Height=28, Background=Brushes.Transparent }; button.Tag=choice.Unicode; }
            Grid.SetColumn(button, c); Children.Add(button);
        }
        // Queued at Loaded priority so layout has positioned the new tiles before the viewport
        // check runs.
        if (IsLoaded) Dispatcher.BeginInvoke(new Action(UpdateViewport), DispatcherPriority.Loaded);
    }
    private static async Task LoadAsync(Button button, EmojiEntry entry, CancellationToken token)
    {
        try {
            var source = await TwemojiCache.GetAsync(entry, token);
            // Rechecked after the fetch because the row may have left the viewport or been
            // re-rendered meanwhile.
            if (source is null || token.IsCancellationRequested || button.Dispatcher.HasShutdownStarted) return;
            // The second check covers a cancellation between queuing this callback and running it.
            await button.Dispatcher.InvokeAsync(() => { if (!token.IsCancellationRequested) button.Content = new Image { Source=source, Width=28, Height=28, Stretch=Stretch.Uniform }; });
        } catch (OperationCanceledException) { }
    }
}
