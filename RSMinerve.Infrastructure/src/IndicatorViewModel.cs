/*
 * Holds an indicator's full and short names, fixed at construction, with a settable flag for
 * whether it is shown.
 */
namespace RSMinerve.Infrastructure
{
    public class IndicatorViewModel
    {
        public IndicatorViewModel(string name, string shortname)
        {
            Name = name;
            ShortName = shortname;
        }

        public string Name { get; private set; }

        public string ShortName { get; private set; }
        public bool IsDisplayed { get; set; }
    }
}
