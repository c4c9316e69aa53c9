using Microsoft.Practices.Prism.Mvvm;

namespace RSMinerve.RS.Tools.Calibration
{
    /// <summary>
    /// Parameters used for defining the solution space of the system being optimized.
    /// </summary> 
    public abstract class AlgorithmParameter : BindableBase
    {
        /// <summary>
        /// Explicit constructor.
        /// </summary>
        /// <param name="name">Name of the parameter.</param>
        /// <param name="shtName">The short name for the parameter.</param>
        /// <param name="value">The value of the parameter.</param>
        protected AlgorithmParameter(string name, string shtName, object value)
        {
            // The base Value is set once here and has a private setter. The typed Value in each
            // subclass hides it, so later edits change only the subclass field.
            Name = name;
            ShortName = shtName;
            Value = value;
        }

        /// <summary>
        ///  Parameter name.
        /// </summary>
        public string Name
        {
            get;
            private set;
        }

        /// <summary>
        /// A short name for the parameter.
        /// </summary>
        public string ShortName
        {
            get;
            private set;
        }

        /// <summary>
        /// The value of the parameter.
        /// </summary>
        public object Value
        {
            get;
            private set;
        }
    }

    /// <summary>
    /// An integer parameter.
    /// </summary>
    class IntegerParameter : AlgorithmParameter
    {
        /// <summary>
        /// Backing field for the typed Value. SetProperty raises a change notification only when
        /// the new value differs.
        /// </summary>
        private int mValue;
        /// <summary>
        /// Explicit constructor.
        /// </summary>
        /// <param name="name">Name of the parameter.</param>
        /// <param name="shortName">A short name for the parameter.</param>
        /// <param name="value">The value of the parameter.</param>
        public IntegerParameter(string name, string shortName, int value) :
            base(name, shortName, value)
        {
            mValue = value;
        }

        /// <summary>
        /// The value of the parameter.
        /// </summary>
        public int Value
        {
            get { return mValue; }
            set { SetProperty(ref mValue, value); }
        }
    }


    /// <summary>
    /// Floating-point tuning value. It is written to and read from XML in invariant culture by the
    /// algorithm that owns it.
    /// </summary>
    class DoubleParameter : AlgorithmParameter
    {
        private double mValue;
        /// <summary>
        /// Explicit constructor.
        /// </summary>
        /// <param name="name">Name of the parameter.</param>
        /// <param name="shortName">A short name for the parameter.</param>
        /// <param name="value">The value of the parameter.</param>
        public DoubleParameter(string name, string shortName, double value) :
            base(name, shortName, value)
        {
            mValue = value;
        }

        /// <summary>
        /// The value of the parameter.
        /// </summary>
        public double Value
        {
            get { return mValue; }
            set { SetProperty(ref mValue, value); }
        }
    }


    class BoolParameter : AlgorithmParameter
    {
        /// <summary>
        /// Nullable, so a third state besides true and false can be held and bound.
        /// </summary>
        private bool? mValue;
        /// <summary>
        /// Explicit constructor.
        /// </summary>
        /// <param name="name">Name of the parameter.</param>
        /// <param name="shortName">A short name for the parameter.</param>
        /// <param name="value">The value of the parameter.</param>
        public BoolParameter(string name, string shortName, bool? value) :
            base(name, shortName, value)
        {
            mValue = value;
        }

        /// <summary>
        /// The value of the parameter.
        /// </summary>
        public bool? Value
        {
            get { return mValue; }
            set { SetProperty(ref mValue, value); }
        }
    }

}
