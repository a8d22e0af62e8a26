/*
 * A button shown under a chat message only while its ChatItem data context reports IsFailed;
 * clicking retries that item.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace FenvaTra;

public sealed class ChatDeliveryView : Button
{
    public ChatDeliveryView()
    {
        Content = "Message not sent · click to retry";
        Style = (Style)Application.Current.FindResource("FourWideButton");
        HorizontalAlignment = HorizontalAlignment.Left;
        Margin = new Thickness(0, 6, 0, 0);
        Height = 28;
        Visibility = Visibility.Collapsed;
        // Stays collapsed when there is no usable ChatItem or the bound value is null.
        SetBinding(VisibilityProperty, new Binding(nameof(ChatItem.IsFailed)) { Converter = new BooleanToVisibilityConverter(), FallbackValue = Visibility.Collapsed, TargetNullValue = Visibility.Collapsed });
        Click += async (_, _) => { if (DataContext is ChatItem item) await item.RetryAsync(); };
        // Each time the tooltip opens, the item's failure reason replaces the static text.
        ToolTipOpening += (_, _) => { if (DataContext is ChatItem item) ToolTip = item.FailureReason; };
        ToolTip = "Retry using the same request identity";
    }
}
