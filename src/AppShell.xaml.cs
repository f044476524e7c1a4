namespace Alumni
{
    public partial class AppShell : Shell
    {
        public AppShell()
        {
            // Loads the shell's XAML; this must run before any shell member is used.
            InitializeComponent();
        }
    }
}
