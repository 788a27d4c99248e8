namespace PribeLio.Resources.Icons
{
    public partial class Question
    {
        /// <summary>
        /// Loads the icon defined in XAML; the icon has no logic of its own.
        /// </summary>
        public Question()
        {
            InitializeComponent();
        }
    }
}
