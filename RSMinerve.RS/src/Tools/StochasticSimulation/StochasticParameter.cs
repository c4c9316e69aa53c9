using System;
using System.Collections.Generic;
using System.Linq;
using RSMinerve.Base;
using RSMinerve.RS.HydroObjects.Base;
using RSMinerve.RS.Tools.Calibration;

namespace RSMinerve.RS.Tools.StochasticSimulation
{
    /// <summary>
    /// A parameter or initial condition of an object type in a stochastic simulation: the selection, range and
    /// initial-value choice of a calibration parameter, plus the distribution its random values are drawn from.
    /// </summary>
    public class StochasticParameter : CalibrationParameter
    {
        /// <summary>
        /// The entry that ends the distribution list and stands for importing a custom one.
        /// </summary>
        private const string ImportEntry = "Customized";

        private readonly Dictionary<string, StochasticDistribution> customDistributions = new Dictionary<string, StochasticDistribution>();
        private List<string> distributions;
        private string selectedDistribution = DistributionsTypeEnum.Uniform.ToString();
        private string valueA;
        private string valueB;
        private string tooltipA;
        private string tooltipB;
        private bool visibilityA;
        private bool visibilityB;

        public StochasticParameter(Parameter parameter, ObjectsType tipo) : base(parameter, tipo)
        {
            distributions = Enum.GetValues(typeof(DistributionsTypeEnum)).Cast<DistributionsTypeEnum>()
                                .Where(d => d != DistributionsTypeEnum.Customized && d != DistributionsTypeEnum.Custom)
                                .Select(d => d.ToString()).Concat(new[] { ImportEntry }).ToList();
        }

        /// <summary>
        /// The standard distributions, the imported ones, and last the import entry.
        /// </summary>
        public List<string> Distributions
        {
            get { return distributions; }
            set { SetProperty(ref distributions, value); }
        }

        public string SelectedDistribution
        {
            get { return selectedDistribution; }
            set { SetProperty(ref selectedDistribution, value); }
        }

        public string ValueA
        {
            get { return valueA; }
            set { SetProperty(ref valueA, value); }
        }

        public string ValueB
        {
            get { return valueB; }
            set { SetProperty(ref valueB, value); }
        }

        public string TooltipA
        {
            get { return tooltipA; }
            set { SetProperty(ref tooltipA, value); }
        }

        public string TooltipB
        {
            get { return tooltipB; }
            set { SetProperty(ref tooltipB, value); }
        }

        public bool VisibilityA
        {
            get { return visibilityA; }
            set { SetProperty(ref visibilityA, value); }
        }

        public bool VisibilityB
        {
            get { return visibilityB; }
            set { SetProperty(ref visibilityB, value); }
        }

        /// <summary>
        /// Adds (or replaces) a custom distribution, listed before the import entry. Its y values are in the unit of
        /// the parameter.
        /// </summary>
        public void AddDistribution(string name, DataPoints points)
        {
            customDistributions[name] = new StochasticDistribution(points.Points.Select(p => p.X), points.Points.Select(p => p.Y));
            if (!distributions.Contains(name))
            {
                var items = distributions.ToList();
                items.Insert(items.Count - 1, name);
                Distributions = items;
            }
        }

        /// <summary>
        /// Draws a value, in the custom unit, from the selected distribution: the standard ones within
        /// [CustomMinValue, CustomMaxValue] with ValueA/ValueB as their parameters, a custom one from its points.
        /// </summary>
        public double NextValue(Random random)
        {
            StochasticDistribution distribution;
            if (customDistributions.TryGetValue(selectedDistribution, out distribution))
            {
                return Units.Instance.Convert(distribution.Sample(random, 0, 0, 0, 0), Parameter.Unit, CustomUnit);
            }

            DistributionsTypeEnum type;
            if (!Enum.TryParse(selectedDistribution, out type)) type = DistributionsTypeEnum.Uniform;
            distribution = new StochasticDistribution(type);
            // ValueA/ValueB are written by the view model in the current culture; unset ones take the defaults.
            double a = distribution.NumberOfParameters > 0 ? (string.IsNullOrEmpty(valueA) ? distribution.DefaultValues[0] : Convert.ToDouble(valueA)) : 0;
            double b = distribution.NumberOfParameters > 1 ? (string.IsNullOrEmpty(valueB) ? distribution.DefaultValues[1] : Convert.ToDouble(valueB)) : 0;

            return distribution.Sample(random, RSApplication.DoubleFromInvariantString(CustomMinValue), RSApplication.DoubleFromInvariantString(CustomMaxValue), a, b);
        }
    }
}
