namespace PribeLio.Resources.Icons
{
    public partial class Warning2
    {
        /// <summary>
        /// Loads the icon defined in XAML; the icon has no logic of its own.
        /// </summary>
        public Warning2()
        {
            InitializeComponent();
        }
    }
}
