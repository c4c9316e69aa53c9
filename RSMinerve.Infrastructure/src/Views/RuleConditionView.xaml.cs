using System.Windows.Controls;

namespace RSMinerve.Infrastructure.Views
{
    /// <summary>
    /// Interaction logic for RuleConditionView.xaml
    /// </summary>
    public partial class RuleConditionView : UserControl
    {
        /// <summary>
        /// Only loads the XAML, and the four radio buttons have no logic here.
        /// </summary>
        public RuleConditionView()
        {
            InitializeComponent();
        }
    }
}
