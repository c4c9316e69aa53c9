/*
 * A view model that wraps one stochastic parameter for binding and manages its choice of
 * distribution. Setting SelectedDistribution is the central path. If the last entry of the
 * distribution list is chosen, it opens a file dialog and calls ImportDistribution to read a
 * two-column text file. It then either selects the new entry or goes back to the previous one.
 * Every selection ends in SetVisibilities, which shows the value fields and fills in the default
 * values for the chosen distribution's parameter count. Import results go out as a text message
 * through the progress reporter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Practices.Prism.Mvvm;
using RSMinerve.RS.HydroObjects.Base;
using RSMinerve.RS.Tools.StochasticSimulation;

namespace RSMinerve.Modules.Expert.StochasticSimulation.ViewModels
{
    public class StochasticParameterViewModel : BindableBase
    {
        /// <summary>
        /// True while an import or a rollback is running, so that the setter is not triggered again
        /// and does not open a second dialog.
        /// </summary>
        private bool loadingDistribution;
        /// <summary>
        /// Receives the text result of each import attempt. Nothing is reported when the dialog is
        /// cancelled.
        /// </summary>
        private readonly IProgress<string> progressMessage;

        public StochasticParameterViewModel(RSMinerve.RS.Tools.StochasticSimulation.StochasticParameter sParameter, IProgress<string> progress)
        {
            this.Parameter = sParameter;
            this.progressMessage = progress;
        }

        public RSMinerve.RS.Tools.StochasticSimulation.StochasticParameter Parameter { get; set; }

        public string SelectedDistribution
        {
            get => this.Parameter.SelectedDistribution;
            set
            {
                // Ignores null, which a bound selector can send while its items are being
                // replaced.
                if (value == null)
                {
                    return;
                }

                // The last entry of Distributions serves as the import command rather than a real
                // distribution.
                if (value == this.Parameter.Distributions.Last() && !this.loadingDistribution)
                {
                    this.loadingDistribution = true;

                    // Initialize Imported OpenFile Dialog
                    var dialog = new Microsoft.Win32.OpenFileDialog
                    {
                        AddExtension = true,
                        DefaultExt = "txt",
                        Filter = "Text file (*.txt)|*.txt|All files (*.*)|*.*",
                        FilterIndex = 0,
                        Title = "RS MINERVE - Import Distribution"
                    };

                    var result = dialog.ShowDialog();
                    if (result == true)
                    {
                        // Import success is judged only by the count. ImportDistribution returns
                        // before adding anything if any line is invalid.
                        int count = this.Parameter.Distributions.Count;
                        string msg = this.ImportDistribution(dialog.FileName);

                        if (count != this.Parameter.Distributions.Count)
                        {
                            // Selects the entry just before the trailing import entry. For
                            // example, if the count goes from 3 to 4, index 2 is selected.
                            value = this.Parameter.Distributions[this.Parameter.Distributions.Count - 2];
                        }
                        else
                        {
                            // An invalid file was selected, put back the last distribution selected
                            string tmpDistrib = this.Parameter.SelectedDistribution;
                            // Takes the previous selection and its position, removes it, then puts
                            // it back. Distributions ends up as a copy of the list from before the
                            // removal, and value becomes the previous selection again.
                            int index = this.Parameter.Distributions.IndexOf(this.Parameter.SelectedDistribution);
                            var items = this.Parameter.Distributions.ToList();
                            this.Parameter.Distributions.Remove(tmpDistrib);
                            this.Parameter.Distributions = items.ToList();
                            this.Parameter.Distributions.Insert(index, tmpDistrib);
                            this.Parameter.Distributions = items.ToList();
                            value = tmpDistrib;
                        }

                        this.loadingDistribution = false;
                        // Reports the message after the flag is cleared, whatever the outcome of
                        // the import.
                        this.progressMessage.Report(string.Format(msg));

                    }
                    else
                    {
                        // The dialog was cancelled, put back the last distribution selected
                        string tmpDistrib = this.Parameter.SelectedDistribution;
                        // Same rollback as for a rejected file: the list is reassigned and the
                        // choice goes back to the previous distribution.
                        int index = this.Parameter.Distributions.IndexOf(this.Parameter.SelectedDistribution);
                        var items = this.Parameter.Distributions.ToList();
                        this.Parameter.Distributions.Remove(tmpDistrib);
                        this.Parameter.Distributions = items.ToList();
                        this.Parameter.Distributions.Insert(index, tmpDistrib);
                        this.Parameter.Distributions = items.ToList();
                        value = tmpDistrib;
                        this.loadingDistribution = false;
                    }
                }

                this.Parameter.SelectedDistribution = value;
                // Any name that is not a DistributionsTypeEnum member, such as an imported file
                // name, is treated as Custom.
                if (!Enum.TryParse(this.Parameter.SelectedDistribution, out DistributionsTypeEnum result2))
                {
                    result2 = DistributionsTypeEnum.Custom;
                }
                // A temporary instance, used only to read the parameter count, default values and
                // names for this type.
                StochasticDistribution tmp = new StochasticDistribution(result2);

                this.SetVisibilities(tmp.NumberOfParameters, tmp.DefaultValues, tmp.ParameterNames);
                this.OnPropertyChanged("Parameter");
                this.OnPropertyChanged("SelectedDistribution");
            }
        }

        /// <summary>
        /// Shows field A for one parameter and fields A and B for two. Any other count leaves both
        /// hidden. The default values overwrite whatever ValueA and ValueB held before. paramNames
        /// must have at least two entries even when fewer fields are shown, because both tooltips
        /// always read indexes 0 and 1.
        /// </summary>
        private void SetVisibilities(int numParameters, List<double> defaultvalues, List<string> paramNames)
        {
            this.Parameter.VisibilityA = false;
            this.Parameter.VisibilityB = false;

            switch (numParameters)
            {
                case 1:
                    this.Parameter.VisibilityA = true;
                    this.Parameter.ValueA = defaultvalues[0].ToString();

                    break;
                case 2:
                    this.Parameter.VisibilityA = true;
                    this.Parameter.ValueA = defaultvalues[0].ToString();
                    
                    this.Parameter.VisibilityB = true;
                    this.Parameter.ValueB = defaultvalues[1].ToString();
                    
                    break;
            }

            this.Parameter.TooltipA = paramNames[0];
            this.Parameter.TooltipB = paramNames[1];
            this.OnPropertyChanged("Parameter");
            this.OnPropertyChanged("Parameter");
        }

        /// <summary>
        /// Reads a tab-separated file of x and y pairs and adds it as a distribution named after
        /// the file, without its extension. It returns a message for the user. The first invalid
        /// line stops the read, so a file is either added whole or not at all.
        /// </summary>
        private string ImportDistribution(string distribFile)
        {
            string name = Path.GetFileNameWithoutExtension(distribFile);

            string[] lines;
            try
            {
                lines = File.ReadAllText(distribFile).Split('\n');
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                return "Invalid file: The file could not be read.";
            }

            DataPoints distrib = new DataPoints();
            foreach (var line in lines)
            {
                // Skips blank lines, such as the empty element left after a final newline.
                if (line.Equals(string.Empty))
                {
                    continue;
                }

                string[] elements = line.Split('\t');
                if (elements.Length != 2)
                {
                    return "Invalid file: The file does not have two columns.";
                }

                double x;
                try
                {
                    x = Convert.ToDouble(elements[0]);
                }
                catch
                {
                    return "Invalid file: The are not values in first column.";
                }

                double y;
                try
                {
                    y = Convert.ToDouble(elements[1]);
                }
                catch
                {
                    return "Invalid file: The are not values in second column.";
                }

                // Only the y value is converted, from the parameter's custom unit to the unit of
                // the underlying parameter. The x value is stored as read.
                distrib.Points.Add(x, Units.Instance.Convert(y, this.Parameter.CustomUnit, this.Parameter.Parameter.Unit));
            }

            this.Parameter.AddDistribution(name, distrib);

            return "Personalized distribution imported correctly.";
        }
    }
}
