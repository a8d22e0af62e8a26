/*
 * A Button subclass whose code-behind only loads its XAML markup.
 */
using System.Windows.Controls;

namespace FenvaTra;

public partial class InviteSuggestion : Button
{
    public InviteSuggestion() => InitializeComponent();
}
