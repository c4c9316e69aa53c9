/*
 * Hosts the save-all control. Each instance gets its own new SaveAllViewModel as its data context.
 */
using RSMinerve.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace RSMinerve.Views
{
    /// <summary>
    /// Logique d'interaction pour SaveAllView.xaml
    /// </summary>
    public partial class SaveAllView : UserControl
    {
        public SaveAllView()
        {
            InitializeComponent();

            // The view model is assigned after InitializeComponent has loaded the markup.
            DataContext = new SaveAllViewModel();
        }
    }
}
