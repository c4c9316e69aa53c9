/*
 * Wraps a Scenario for display and adds a selection flag. The flag raises change notifications
 * through SetProperty, while the wrapped Scenario is fixed once the constructor sets it.
 */
using Microsoft.Practices.Prism.Mvvm;
using RSMinerve.Modules.Expert.ScenarioSimulation.Models;

namespace RSMinerve.Modules.Expert.ScenarioSimulation.ViewModels
{
    public class ScenarioViewModel : BindableBase
    {
        private bool isSelected;
        
        public ScenarioViewModel(Scenario scenario)
        {
            Scenario = scenario;
        }
        
        public Scenario Scenario { get; private set; }
        
        public bool IsSelected
        {
            get { return isSelected; }
            set { SetProperty(ref isSelected, value); }
        }
    }
}
