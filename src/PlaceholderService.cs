/*
 * Declares an attached string property named Text, defaulting to an empty string, with static
 * accessors; the shown code only stores and returns the value.
 */
using System.Windows;

namespace FenvaTra;

public static class PlaceholderService
{
    public static readonly DependencyProperty TextProperty = DependencyProperty.RegisterAttached(
        "Text", typeof(string), typeof(PlaceholderService),
        new FrameworkPropertyMetadata(string.Empty));

    public static string GetText(DependencyObject element) => (string)element.GetValue(TextProperty);
    public static void SetText(DependencyObject element, string value) => element.SetValue(TextProperty, value);
}
