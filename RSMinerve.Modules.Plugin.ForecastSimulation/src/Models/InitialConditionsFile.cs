/*
 * Bindable model of an initial-conditions file, made of a path and a start date. Setting DateStart
 * raises PropertyChanged and also the separate DateChanged event. Setting FilePath also announces
 * FileName, because FileName is derived from the path.
 */
using RSMinerve.Base;
using RSMinerve.Modules.Plugin.ForecastSimulation;
using System;
using System.IO;

namespace RSMinerve.Modules.Plugin.ForecastSimulation.Models
{
    public class InitialConditionsFile : Microsoft.Practices.Prism.Mvvm.BindableBase
    {
        public delegate void DateChangedEventHandler(object sender, EventArgs e);
        public event DateChangedEventHandler DateChanged;

        public InitialConditionsFile()
        {
            filePath = string.Empty;
            // Without a given date, the start is the current time passed with a one-second span to
            // RSApplication.Truncate.
            dateStart = RSApplication.Truncate(DateTime.Now, TimeSpan.FromSeconds(1));
        }

        public InitialConditionsFile(string filePath)
        {
            this.filePath = filePath;
            dateStart = RSApplication.Truncate(DateTime.Now, TimeSpan.FromSeconds(1));
        }

        public InitialConditionsFile(string filePath, DateTime icdate)
        {
            this.filePath = filePath;
            // The supplied date is used as given, without truncation.
            dateStart = icdate;
        }

        private string filePath;

        private DateTime dateStart;
        public DateTime DateStart
        {
            get { return dateStart; }
            // DateChanged fires on every assignment, even when SetProperty finds the value
            // unchanged and raises nothing.
            set { SetProperty(ref dateStart, value); DateChanged?.Invoke(this, EventArgs.Empty); }
        }


        public string FileName
        {
            get
            {
                // Computed on each read, e.g. "dir/run1.txt" gives "run1.txt".
                return Path.GetFileName(filePath);
            }
        }

        public string FilePath
        {
            get { return filePath; }
            // FileName has no backing field, so its change must be announced here by hand.
            set { SetProperty(ref filePath, value); OnPropertyChanged("FileName"); }
        }
    }
}
