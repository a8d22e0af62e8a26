/*
 * Code-behind for a password prompt: Join closes it with a true dialog result and Password reads
 * the entered text.
 */
namespace FenvaTra;

public partial class PasswordPromptWindow : System.Windows.Window
{
    public PasswordPromptWindow()
    {
        InitializeComponent();
        WindowTheme.ApplyDarkCaption(this);
    }

    public string Password => PasswordBox.Password;

    private void Join_Click(object sender, System.Windows.RoutedEventArgs e) => DialogResult = true;
}
