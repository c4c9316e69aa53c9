/*
 * Bindable model of an initial-conditions file, holding a path and a start date. Setting DateStart
 * raises DateChanged first and then the property-change notification. Setting FilePath also
 * announces the derived FileName. Constructors write the fields directly, so nothing is raised
 * during construction.
 */
using Microsoft.Practices.Prism.Mvvm;
using RSMinerve.Base;
using System;

namespace RSMinerve.Modules.Expert.ForecastSimulation.Models
{
    public class InitialConditionsFile : BindableBase
    {
        #region Events

        public delegate void DateChangedEventHandler(object sender, EventArgs e);

        public event DateChangedEventHandler DateChanged;

        #endregion

        #region Attributes

        private string mFilePath;
        private DateTime mDateStart;

        #endregion Attributes

        #region Constructors

        public InitialConditionsFile()
            : base()
        {
            mFilePath = string.Empty;
            mDateStart = RSApplication.Truncate(DateTime.Now, TimeSpan.FromSeconds(1));
        }

        public InitialConditionsFile(string filePath)
            : base()
        {
            mFilePath = filePath;
            mDateStart = RSApplication.Truncate(DateTime.Now, TimeSpan.FromSeconds(1));
        }

        /// <summary>
        /// This is the only constructor that keeps the given date as passed, without the one-second
        /// truncation.
        /// </summary>
        public InitialConditionsFile(string filePath, DateTime icdate)
            : base()
        {
            mFilePath = filePath;
            mDateStart = icdate;
        }

        #endregion Constructors

        #region Properties

        public DateTime DateStart
        {
            get
            {
                return mDateStart;
            }
            set
            {
                mDateStart = value;

                // The null check skips the call when DateChanged has no subscribers. Both
                // notifications fire even if the new date equals the old one.
                if (DateChanged != null)
                {
                    DateChanged(this, EventArgs.Empty);
                }

                OnPropertyChanged("DateStart");
            }
        }

        public string FileName
        {
            get
            {
                return System.IO.Path.GetFileName(mFilePath);
            }
        }

        public string FilePath
        {
            get
            {
                return mFilePath;
            }
            set
            {
                mFilePath = value;
                OnPropertyChanged("FilePath");
                // FileName has no setter, so bindings learn of its change only here; for example,
                // a path of C:\ic\a.txt gives a.txt.
                OnPropertyChanged(() => FileName);
            }
        }
        #endregion Properties
    }
}
