namespace PribeLio.Resources.Icons
{
    public partial class Shield
    {
        /// <summary>
        /// Loads the icon defined in XAML; the icon has no logic of its own.
        /// </summary>
        public Shield()
        {
            InitializeComponent();
        }
    }
}
