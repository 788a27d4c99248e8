namespace PribeLio.Resources.Icons
{
    public partial class Feedback
    {
        /// <summary>
        /// Loads the icon defined in XAML; the icon has no logic of its own.
        /// </summary>
        public Feedback()
        {
            InitializeComponent();
        }
    }
}
