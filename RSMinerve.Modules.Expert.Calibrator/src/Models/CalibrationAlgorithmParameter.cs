/*
 * Named calibration settings: an abstract base fixes a display name and short code at
 * construction, and two subclasses add an integer or double value that binding views can track
 * through BindableBase change notification.
 */
using Microsoft.Practices.Prism.Mvvm;

namespace RSMinerve.Modules.Expert.Calibrator.Models
{
    public abstract class CalibrationAlgorithmParameter : BindableBase
    {
        private string mName;
        private string mShortName;
        public CalibrationAlgorithmParameter(string name, string shtName)
        {
            mName = name;
            mShortName = shtName;
        }

        public string Name
        {
            get { return mName; }
        }

        public string ShortName
        {
            get { return mShortName; }
        }
    }

    class IntegerParameter: CalibrationAlgorithmParameter
    {
        private int mValue;
        public IntegerParameter(string name, string shortName, int value): base(name, shortName)
        {
            // The field is set directly here, so construction raises no PropertyChanged.
            mValue = value;
        }

        public int Value
        {
            get { return mValue; }
            // SetProperty stores the value and raises PropertyChanged only when it differs from
            // the current one.
            set { SetProperty(ref mValue, value); }
        }
    }

    class DoubleParameter : CalibrationAlgorithmParameter
    {
        private double mValue;
        public DoubleParameter(string name, string shortName, double value) : base(name, shortName)
        {
            mValue = value;
        }

        public double Value
        {
            get { return mValue; }
            // Same rule as the integer value: equal writes raise no notification.
            set { SetProperty(ref mValue, value); }
        }
    }
}
