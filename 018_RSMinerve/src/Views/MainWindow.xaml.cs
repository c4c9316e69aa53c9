using System.Windows;

namespace RSMinerve.Views
{
    public partial class MainWindow
    {
        public MainWindow()
        {
            // This only loads the markup, which holds an empty grid.
            InitializeComponent();
        }
    }
}
