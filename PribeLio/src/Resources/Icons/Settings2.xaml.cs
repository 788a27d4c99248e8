namespace PribeLio.Resources.Icons
{
    public partial class Settings2
    {
        /// <summary>
        /// Loads the icon defined in XAML; the icon has no logic of its own.
        /// </summary>
        public Settings2()
        {
            InitializeComponent();
        }
    }
}
