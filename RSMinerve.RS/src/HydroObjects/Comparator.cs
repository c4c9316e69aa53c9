/*
 * Compares a reference series with a simulated series of the same quantity and scores how well
 * they match, using continuous indicators and threshold-based skill scores. The constructor builds
 * two data inputs, two threshold parameters and a warm-up parameter, and registers eleven main
 * indicators and three additional ones. During a run, PrepareComputation turns the warm-up period
 * into a count of saved steps. EndComputation then drops that many leading values from both
 * recorded results and passes the rest to the two Calculate methods, which fill the indicator
 * objects in place. ValueCategory relabels and retypes the inputs and thresholds, and the XML
 * read/write pair persists it as a Category element.
 */
namespace RSMinerve.RS.HydroObjects;

using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Xml;
using System;
using System.Collections.Generic;

using RSMinerve.Base;
using Base;

/// <summary>
/// Represents a comparator HydroObject that calculates various statistical indicators
/// between a reference series and a simulated series.
/// </summary>
public class Comparator : HydroObject, IHydroObjectWithIndicators, IHydroObjectWithAdditionalIndicators
{
    private readonly Parameter mThresholdRef; // threshold parameter for threshold-based indicators
    private readonly Parameter mThresholdSim; // threshold parameter for threshold-based indicators
    /// <summary>
    /// Length of the leading stretch excluded from the indicators, in days. PrepareComputation and
    /// CheckResultValidity convert it to saved steps.
    /// </summary>
    private readonly Parameter mWarmUpPeriod;
    /// <summary>
    /// Number of leading saved values that EndComputation skips. It is set in PrepareComputation,
    /// so it is stale until a computation has been prepared.
    /// </summary>
    private int warmUpSteps = 0;
    private CategoryEnum valueCategory = CategoryEnum.Flow;  // default
    /// <summary>
    /// Main indicators in registration order. CalculateIndicators overwrites their Value fields and
    /// returns this same list.
    /// </summary>
    public List<Indicator> Indicators { get; } = [];
    /// <summary>
    /// Indicators filled by CalculateAdditionalIndicators, kept apart from the main list.
    /// </summary>
    public List<Indicator> AdditionalIndicators { get; } = [];

    /// <summary>
    /// Initializes a new instance of the <see cref="Comparator"/> class.
    /// </summary>
    public Comparator() : base(ObjectsType.Comparator)
    {
        // The order Flow, Height, Temperature matters: ReadElement uses index 0 as its fallback
        // and Copy uses index 1 for Height.
        ValueCategories = [CategoryEnum.Flow, CategoryEnum.Height, CategoryEnum.Temperature];

        ValueCategory = ValueCategories[0];

        // The reference and simulation inputs are rebuilt from scratch. The ValueCategory setter
        // and Read rely on them sitting at indexes 0 and 1 in this order.
        Inputs.Clear();

        Parameter pReference = new()
        {
            Name = "QReference",
            Type = valueCategory,
            Unit = UnitEnum.CubicMetersPerSecond,
            Position = ParameterPosition.Upstream,
            Flow = FlowEnum.Data
        };
        Inputs.Add(pReference);

        Parameter pSimulation = new()
        {
            Name = "QSimulation",
            Type = valueCategory,
            Unit = UnitEnum.CubicMetersPerSecond,
            Position = ParameterPosition.Upstream,
            Flow = FlowEnum.Data
        };
        Inputs.Add(pSimulation);

        // Threshold use for threshold-based indicators
        this.mThresholdRef = new Parameter
        {
            Name = "Reference threshold",
            Type = valueCategory,
            Unit = UnitEnum.CubicMetersPerSecond,
            Value = 0.5
        };
        // The accepted range is zero to positive infinity. CalculatePSS, CalculateOverallAccuracy
        // and CalculateHSS read the current Value on every element.
        this.mThresholdRef.RegisterParameterData(this.mThresholdRef.Name, "Threshold used by threshold-based indicators (returns TRUE if reference value > threshold)", this.mThresholdRef.Value, 0, double.PositiveInfinity);
        Parameters.Add(this.mThresholdRef);

        // Threshold use for threshold-based indicators
        this.mThresholdSim = new Parameter
        {
            Name = "Simulation threshold",
            Type = valueCategory,
            Unit = UnitEnum.CubicMetersPerSecond,
            Value = 0.5
        };
        this.mThresholdSim.RegisterParameterData(this.mThresholdSim.Name, "Threshold used by threshold-based indicators (returns TRUE if simulation value > threshold)", this.mThresholdSim.Value, 0, double.PositiveInfinity);
        Parameters.Add(this.mThresholdSim);

        this.mWarmUpPeriod = new Parameter
        {
            Name = "Warm up period",
            Type = CategoryEnum.Time,
            Unit = UnitEnum.Days
        };
        this.mWarmUpPeriod.RegisterParameterData(this.mWarmUpPeriod.Name, "Warm up period (not used for indicators calculation).", this.mWarmUpPeriod.Value, 0, double.PositiveInfinity);
        Parameters.Add(this.mWarmUpPeriod);

        // Each result is bound to one input parameter. EndComputation later reads their recorded
        // values as the observed and simulated series.
        Reference = new Result(pReference);
        Simulation = new Result(pSimulation);
        Results.Add(Reference);
        Results.Add(Simulation);

        // Every indicator below follows one pattern: it is created, registered under the key
        // object type plus indicator name with its description, objective value and lower and
        // upper bounds, and then added to its list.
        Nash = new Indicator()
        {
            Name = "Nash",
            ShortName = "Nash",
            Type = CategoryEnum.Undefined,
            Unit = UnitEnum.None,
            ObjectiveValue = 1.0,
        };
        // The bounds run from negative infinity to 1, and 1 is the objective, meaning a perfect
        // match.
        Nash.RegisterIndicatorData(this.Type + Nash.Name, "Nash-Sutcliffe coefficient", Nash.ObjectiveValue, double.NegativeInfinity, 1.0);
        this.Indicators.Add(Nash);

        Nashln = new Indicator()
        {
            Name = "Nash-ln",
            ShortName = "Nash-ln",
            Type = CategoryEnum.Undefined,
            Unit = UnitEnum.None,
            ObjectiveValue = 1.0,
        };
        Nashln.RegisterIndicatorData(this.Type + Nashln.Name, "Nash-Sutcliffe logarithm coefficient", Nashln.ObjectiveValue, double.NegativeInfinity, 1.0);
        this.Indicators.Add(Nashln);

        Pearson = new Indicator()
        {
            Name = "Pearson Correlation Coeff",
            ShortName = "Pearson",
            Type = CategoryEnum.Undefined,
            Unit = UnitEnum.None,
            ObjectiveValue = 1.0,
        };
        Pearson.RegisterIndicatorData(this.Type + Pearson.Name, "Pearson Correlation Coeff", Pearson.ObjectiveValue, -1, 1);
        this.Indicators.Add(Pearson);

        KlingGupta = new Indicator()
        {
            Name = "Kling-Gupta Efficiency",
            ShortName = "KGE",
            Type = CategoryEnum.Undefined,
            Unit = UnitEnum.None,
            ObjectiveValue = 1.0,
        };
        KlingGupta.RegisterIndicatorData(this.Type + KlingGupta.Name, "Kling-Gupta Efficiency", KlingGupta.ObjectiveValue, 0, 1);
        this.Indicators.Add(KlingGupta);

        BiasScore = new Indicator()
        {
            Name = "Bias Score",
            ShortName = "BS",
            Type = CategoryEnum.Undefined,
            Unit = UnitEnum.None,
            ObjectiveValue = 1.0,
        };
        BiasScore.RegisterIndicatorData(this.Type + BiasScore.Name, "Bias Score", BiasScore.ObjectiveValue, double.NegativeInfinity, 1);
        this.Indicators.Add(BiasScore);

        RRMSE = new Indicator()
        {
            Name = "RRMSE",
            ShortName = "RRMSE",
            Type = CategoryEnum.Undefined,
            Unit = UnitEnum.None,
            ObjectiveValue = 0.0,
        };
        // Error-type indicators such as RRMSE, RVB and NPE use 0 as their objective instead of 1.
        RRMSE.RegisterIndicatorData(this.Type + RRMSE.Name, "Relative Root Mean Square Error", RRMSE.ObjectiveValue, 0, double.PositiveInfinity);
        this.Indicators.Add(RRMSE);

        RelativeVolumeBias = new Indicator()
        {
            Name = "Relative Volume Bias",
            ShortName = "RVB",
            Type = CategoryEnum.Undefined,
            Unit = UnitEnum.None,
            ObjectiveValue = 0.0,
        };
        RelativeVolumeBias.RegisterIndicatorData(this.Type + RelativeVolumeBias.Name, "Relative Volume Bias", RelativeVolumeBias.ObjectiveValue, -1, double.PositiveInfinity);
        this.Indicators.Add(RelativeVolumeBias);

        NormalizedPeakError = new Indicator()
        {
            Name = "Normalized Peak Error",
            ShortName = "NPE",
            Type = CategoryEnum.Undefined,
            Unit = UnitEnum.None,
            ObjectiveValue = 0.0,
        };
        NormalizedPeakError.RegisterIndicatorData(this.Type + NormalizedPeakError.Name, "Normalized Peak Error", NormalizedPeakError.ObjectiveValue, -1, double.PositiveInfinity);
        this.Indicators.Add(NormalizedPeakError);

        PSS = new Indicator()
        {
            Name = "Peirce Skill Score",
            ShortName = "PSS",
            Type = CategoryEnum.Undefined,
            Unit = UnitEnum.None,
            ObjectiveValue = 1.0,
        };
        PSS.RegisterIndicatorData(this.Type + PSS.Name, "Peirce Skill Score (threshold-based)", PSS.ObjectiveValue, -1, 1);
        this.Indicators.Add(PSS);

        OverallAccuracy = new Indicator()
        {
            Name = "Overall Accuracy",
            ShortName = "OA",
            Type = CategoryEnum.Undefined,
            Unit = UnitEnum.None,
            ObjectiveValue = 1.0,
        };
        OverallAccuracy.RegisterIndicatorData(this.Type + OverallAccuracy.Name, "Overall Accuracy (threshold-based)", OverallAccuracy.ObjectiveValue, 0, 1);
        this.Indicators.Add(OverallAccuracy);

        HSS = new Indicator()
        {
            Name = "Heidke Skill Score",
            ShortName = "HSS",
            Type = CategoryEnum.Undefined,
            Unit = UnitEnum.None,
            ObjectiveValue = 1.0,
        };
        HSS.RegisterIndicatorData(this.Type + HSS.Name, "Heidke Skill Score (threshold-based)", HSS.ObjectiveValue, 0, 1);
        this.Indicators.Add(HSS);

        // This and the two indicators that follow go into AdditionalIndicators, so
        // CalculateIndicators never touches them.
        MinValueRatio = new Indicator()
        {
            Name = "Mininum Value Ratio",
            ShortName = "MinValueRatio",
            Type = default(CategoryEnum),
            Unit = UnitEnum.None,
            ObjectiveValue = 0.0,
        };
        MinValueRatio.RegisterIndicatorData(this.Type + MinValueRatio.Name, "Mininum Value Ratio", MinValueRatio.ObjectiveValue, -1.0, double.PositiveInfinity);
        this.AdditionalIndicators.Add(MinValueRatio);

        NormalizedAmplitudeRatio = new Indicator()
        {
            Name = "Normalized Amplitude Ratio",
            ShortName = "NAR",
            Type = default(CategoryEnum),
            Unit = UnitEnum.None,
            ObjectiveValue = 0.0,
        };
        NormalizedAmplitudeRatio.RegisterIndicatorData(this.Type + NormalizedAmplitudeRatio.Name, "Normalized Amplitude Ratio", NormalizedAmplitudeRatio.ObjectiveValue, -1.0, double.PositiveInfinity);
        this.AdditionalIndicators.Add(NormalizedAmplitudeRatio);

        LastValueRatio = new Indicator()
        {
            Name = "Last Value Ratio",
            ShortName = "LVR",
            Type = default(CategoryEnum),
            Unit = UnitEnum.None,
            ObjectiveValue = 0.0,
        };
        LastValueRatio.RegisterIndicatorData(this.Type + LastValueRatio.Name, "Last Value Ratio", LastValueRatio.ObjectiveValue, -1.0, double.PositiveInfinity);
        this.AdditionalIndicators.Add(LastValueRatio);
    }

    /// <summary>
    /// Holds the reference input's series. Its Count and Counter drive the warm-up checks.
    /// </summary>
    public Result Reference { get; private set; }
    public Result Simulation { get; private set; }

    public Indicator Nash { get; }
    public Indicator Nashln { get; }
    public Indicator Pearson { get; }
    public Indicator KlingGupta { get; }
    public Indicator BiasScore { get; }
    public Indicator RRMSE { get; }
    public Indicator RelativeVolumeBias { get; }
    public Indicator NormalizedPeakError { get; }
    public Indicator PSS { get; }
    public Indicator OverallAccuracy { get; }
    public Indicator HSS { get; }

    public Indicator MinValueRatio { get; }
    public Indicator NormalizedAmplitudeRatio { get; }
    public Indicator LastValueRatio { get; }

    /// <summary>
    /// Raised on every assignment to ValueCategory, whether or not the inputs were retyped.
    /// </summary>
    public event EventHandler SelectionChanged;

    /// <summary>
    /// Relabels and retypes only when the first input exists and its type differs from the new
    /// category. The unit comes from Settings.PreferenceUnits. Inputs 0 and 1 and Parameters 0 and
    /// 1 all receive the same type and unit. For example, switching to Height renames the inputs to
    /// HReference and HSimulation, while Temperature falls through to plain Reference and
    /// Simulation.
    /// </summary>
    public CategoryEnum ValueCategory { get { return this.valueCategory; } set { this.SetProperty(ref this.valueCategory, value); if (Inputs.Count > 0 && Inputs[0].Type != this.valueCategory) { var unit = UnitEnum.None; Settings.PreferenceUnits.TryGetValue(this.valueCategory, out unit); Inputs[0].Type = this.valueCategory; Inputs[0].Unit = unit; Inputs[1].Type = this.valueCategory; Inputs[1].Unit = unit; Parameters[0].Type = this.valueCategory; Parameters[0].Unit = unit; Parameters[1].Type = this.valueCategory; Parameters[1].Unit = unit;
                    switch (this.valueCategory) {
                        case CategoryEnum.Flow:
                            Inputs[0].Name = "QReference";
                            Inputs[1].Name = "QSimulation";
                            break;
                        case CategoryEnum.Height:
                            Inputs[0].Name = "HReference";
                            Inputs[1].Name = "HSimulation";
                            break;
                        default:
                            Inputs[0].Name = "Reference";
                            Inputs[1].Name = "Simulation";
                            break;
                    }
                }
                // Listeners are notified even when the category did not actually change, and
                // Inputs is announced as changed so bound views refresh.
                this.SelectionChanged?.Invoke(this, EventArgs.Empty);
                OnPropertyChanged(() => Inputs);
            }
        }
    
    /// <summary>
    /// Fixed list of the categories a comparator may take. It is set once in the constructor.
    /// </summary>
    public List<CategoryEnum> ValueCategories { get; private set; }

    internal override void PrepareComputation(double dt, double dtSave, int dtCount)
    {
        base.PrepareComputation(dt, dtSave, dtCount);

        // Converts days to seconds and then to whole saved steps. For example, 2 days with dtSave
        // 3600 gives floor(172800 / 3600) = 48 skipped values.
        this.warmUpSteps = (int)Math.Floor(this.mWarmUpPeriod.Value * 24 * 3600 / dtSave);
    }

    internal override void CheckResultValidity()
    {
        base.CheckResultValidity(); // general check for result validity

        // Recomputes the warm-up step count from DtSave and warns when it is greater than or equal
        // to the number of recorded reference values, because nothing would remain to compare.
        if (!(Math.Floor(this.mWarmUpPeriod.Value * 24 * 3600 / this.DtSave) < this.Reference.Counter))
        {
            var m = new ValidMessage
            {
                Category = ValidMessage.MessageCategoryEnum.Warning,
                Message = string.Format(
                "Indicators of {1} {0} could not be computed, the warming period exceeds the simulation period. ",
                this.Description, this.TypeDescription)
            };
            this.ResultValidity.Messages.Add(m);
        }

        // Both the validity object and its category are announced, so any display picks up the
        // added warning.
        OnPropertyChanged(() => ResultValidity);
        OnPropertyChanged(() => ResultValidityCategory);
    }

    /// <summary>
    /// Calculates various indicators (Nash-Sutcliffe, Pearson Correlation, etc.) 
    /// based on two float arrays: one for reference (measured/observed) values,
    /// and one for simulated values. 
    /// </summary>
    /// <param name="ref">Reference (observed) values.</param>
    /// <param name="sim">Simulated values.</param>
    /// <returns>List of calculated indicators (same instance as this.Indicators).</returns>
    public List<Indicator> CalculateIndicators(float[] @ref, float[] sim)
    {
        // A null or empty array on either side makes every main indicator NaN rather than
        // throwing.
        if (@ref == null || @ref.Length == 0 || sim == null || sim.Length == 0)
        {
            // If input arrays are empty, set all to NaN
            foreach (Indicator indicator in this.Indicators)
            {
                indicator.Value = double.NaN;
            }
        }
        else
        {
            // The means are computed once and shared by the helpers that need them.
            double obsAverage = @ref.Average();
            double simAverage = sim.Average();

            // Existing indicators
            Nash.Value = CalculateNash(@ref, sim, obsAverage);
            Nashln.Value = CalculateNashln(@ref, sim, obsAverage);
            Pearson.Value = CalculatePearson(@ref, sim, obsAverage, simAverage);
            KlingGupta.Value = CalculateKlingGupta(@ref, sim, obsAverage, simAverage);
            BiasScore.Value = CalculateBiasScore(obsAverage, simAverage);
            RRMSE.Value = CalculateRRMSE(@ref, sim, obsAverage);
            RelativeVolumeBias.Value = CalculateRelativeVolumeBias(obsAverage, simAverage);
            NormalizedPeakError.Value = CalculateNormalizedPeakError(@ref, sim);

            // New threshold-based indicators
            PSS.Value = CalculatePSS(@ref, sim);
            OverallAccuracy.Value = CalculateOverallAccuracy(@ref, sim);
            HSS.Value = CalculateHSS(@ref, sim);
        }

        return this.Indicators;
    }

    /// <summary>
    /// Follows the same empty-input rule as CalculateIndicators, but only for the three additional
    /// indicators.
    /// </summary>
    public List<Indicator> CalculateAdditionalIndicators(float[] @ref, float[] sim)
    {
        if (@ref == null || @ref.Length == 0 || sim == null || sim.Length == 0)
        {
            // If input arrays are empty, set all to NaN
            foreach (Indicator indicator in this.AdditionalIndicators)
            {
                indicator.Value = double.NaN;
            }
        }
        else
        {
            MinValueRatio.Value = CalculateMinValueRatio(@ref, sim);
            NormalizedAmplitudeRatio.Value = CalculateNormalizedAmplitudeRatio(@ref, sim);
            LastValueRatio.Value = CalculateLastValueRatio(@ref, sim);
        }

        return this.AdditionalIndicators;
    }


    /// <summary>
    /// If the warm-up covers every recorded value, both calculations are skipped and the indicators
    /// keep whatever values they held before.
    /// </summary>
    internal override void EndComputation()
    {
        if (this.warmUpSteps < this.Reference.Count)
        {
            // Skip warm-up portion of the arrays
            var obs = this.Reference.GetValues().Skip(this.warmUpSteps).ToArray();
            var sim = this.Simulation.GetValues().Skip(this.warmUpSteps).ToArray();

            CalculateIndicators(obs, sim);
            CalculateAdditionalIndicators(obs, sim);
        }
    }

    /// <summary>
    /// Reads the comparator parameters from a stream reader (version 4.001).
    /// </summary>
    /// <param name="sr">Stream reader of comparator parameters.</param>
    [Obsolete("Read(StreamReader sr) is obsolete, please use Read(XmlReader xmlReader) instead.")]
    internal override void Read(StreamReader sr)
    {
        // The first line of the legacy block is the format version, parsed culture-invariantly.
        double version = RSApplication.DoubleFromInvariantString(sr.ReadLine());

        // The damping ratio and precision parameters exist only while base.Read runs and are
        // removed by reference at the end.
        Parameter dampingRatio = new() { Name = "Damping ratio", Type = CategoryEnum.Undefined, Unit = UnitEnum.None };
        Parameters.Add(dampingRatio);

        Parameter precision = new() { Name = "Precision", Type = default(CategoryEnum), Unit = UnitEnum.None };
        Parameters.Add(precision);

        // Older formats stored a leading Zone value, so a placeholder is inserted at index 0 to
        // line up with it.
        if (version < 4.0)
        {
            var zone = new Parameter { Name = "Zone", Type = default(CategoryEnum), Unit = UnitEnum.None, Value = 0.0 };
            Parameters.Insert(0, zone);
        }

        base.Read(sr);

        // After reading an older format, the zone value becomes the Zone string, the inputs get
        // their spaced names, and the index-0 placeholder is dropped, which shifts the other
        // parameters back down.
        if (version < 4.0)
        {
            Inputs[0].Name = "Q reference";
            Inputs[1].Name = "Q simulation";
            Parameters[1].Name = "Damping ratio";
            Zone = Convert.ToString(Parameters[0].Value, CultureInfo.InvariantCulture);
            Parameters.RemoveAt(0);
        }

        Parameters.Remove(dampingRatio);
        Parameters.Remove(precision);
    }

    internal override void ReadElement(XmlReader xmlReader)
    {
        // Defaults to Flow when no Category element appears.
        var vCat = ValueCategories[0];
        do
        {
            // Non-start and empty elements are skipped. The continue jumps to the while condition,
            // which advances the reader.
            if (!xmlReader.IsStartElement() || xmlReader.IsEmptyElement)
            {
                continue;
            }

            switch (xmlReader.Name)
            {
                case "Category":
                    // Moves onto the element's text node and parses its decoded name. If the name
                    // does not match, TryParse sets vCat to the enum's default value.
                    if (xmlReader.Read())
                    {
                        Enum.TryParse(XmlConvert.DecodeName(xmlReader.Value), out vCat);
                    }
                    break;
                default:
                    base.ReadElement(xmlReader);
                    break;
            }
        }
        while (xmlReader.Read());
        // The category is applied only after all elements are read, so the setter retypes the
        // inputs that base.ReadElement has already populated.
        this.ValueCategory = vCat;
    }

    /// <summary>
    /// Writes the comparator parameters to a stream writer (version 4.001).
    /// </summary>
    /// <param name="sw">Stream writer of comparator parameters.</param>
    [Obsolete("Write(StreamWriter sw) is obsolete, please use Write(XmlWriter xmlWriter) instead.")]
    internal override void Write(StreamWriter sw)
    {
        // The same two temporary parameters as in Read are added so the legacy output carries
        // their slots. Both are removed after base.Write.
        Parameter dampingRatio = new() { Name = "Damping ratio", Type = CategoryEnum.Undefined, Unit = UnitEnum.None }; Parameters.Add(dampingRatio);
        Parameter precision = new() { Name = "Precision", Type = default(CategoryEnum), Unit = UnitEnum.None };

        Parameters.Add(precision);

        // The header lines are the object tag and the version that Read parses on the way back in.
        sw.WriteLine("Comparator"); // comparator ID
        sw.WriteLine("4.001");

        base.Write(sw);
        Parameters.Remove(dampingRatio);
        Parameters.Remove(precision);
    }

    internal override void Write(XmlWriter xmlWriter)
    {
        base.Write(xmlWriter);

        // Written after the base content and read back by the Category case in ReadElement.
        xmlWriter.WriteElementString("Category", ValueCategory.ToString());
    }

    internal override HydroObject Copy()
    {
        var o = base.Copy();
        var c = (Comparator)o;
        // For Height, the category is reassigned on the copy through the setter, so its inputs and
        // thresholds pick up Height names and units.
        if (ValueCategory == CategoryEnum.Height) c.ValueCategory = c.ValueCategories[1];
        return o;
    }

    /* Helper functions */
    private static double CalculateNash(float[] @ref, float[] sim, double obsAverage)
    {
        double n = 0;
        double d = 0;

        for (int i = 0; i <= @ref.Length - 1; i++)
        {
            n += Math.Pow(@ref[i] - sim[i], 2);
            d += Math.Pow(@ref[i] - obsAverage, 2);
        }

        return 1 - (n / d);
    }

    private static double CalculateNashln(float[] @ref, float[] sim, double obsAverage)
    {
        // Means and values below 1e-9 are raised to it before taking logs, so zeros and negatives
        // yield ln(1e-9) ≈ -20.7 instead of -infinity or NaN. The denominator uses the log of the
        // arithmetic mean.
        obsAverage = Math.Max(1e-9, obsAverage);

        double n = 0;
        double d = 0;
        for (int i = 0; i <= @ref.Length - 1; i++)
        {
            double refValue = Math.Max(1e-9, @ref[i]);
            double simValue = Math.Max(1e-9, sim[i]);

            n += Math.Pow(Math.Log(refValue) - Math.Log(simValue), 2);
            d += Math.Pow(Math.Log(refValue) - Math.Log(obsAverage), 2);
        }

        return 1 - (n / d);
    }

    /// <summary>
    /// Covariance divided by the square root of the product of both sums of squared deviations. A
    /// constant series on either side gives 0/0 = NaN.
    /// </summary>
    private static double CalculatePearson(float[] @ref, float[] sim, double obsAverage, double simAverage)
    {
        double n = 0;
        double d1 = 0;
        double d2 = 0;

        for (int i = 0; i <= @ref.Length - 1; i++)
        {
            n += (sim[i] - simAverage) * (@ref[i] - obsAverage);
            d1 += Math.Pow(sim[i] - simAverage, 2);
            d2 += Math.Pow(@ref[i] - obsAverage, 2);
        }

        return (n / Math.Sqrt(d1 * d2));
    }

    private static double CalculateKlingGupta(float[] @ref, float[] sim, double obsAverage, double simAverage)
    {
        double n = 0;
        double d1 = 0;
        double d2 = 0;

        for (int i = 0; i <= @ref.Length - 1; i++)
        {
            n += (sim[i] - simAverage) * (@ref[i] - obsAverage);
            d1 += Math.Pow(sim[i] - simAverage, 2);
            d2 += Math.Pow(@ref[i] - obsAverage, 2);
        }

        // r is the Pearson correlation, alpha the ratio of means, and beta the standard-deviation
        // ratio times the inverse mean ratio. For example, r = 1, alpha = 1.1 and beta = 1 give 1
        // - 0.1 = 0.9.
        var r = n / Math.Sqrt(d1 * d2);
        var alpha = simAverage / obsAverage;
        var beta = Math.Sqrt(d1 / d2) * (obsAverage / simAverage);
        return 1.0 - Math.Sqrt(Math.Pow(r - 1.0, 2) + Math.Pow(alpha - 1.0, 2) + Math.Pow(beta - 1.0, 2));
    }

    private static double CalculateBiasScore(double obsAverage, double simAverage)
    {
        // Symmetric in over- and under-estimation. Averages of 12 and 10 in either order give
        // max(1.2, 0.833) = 1.2, so 1 - 0.04 = 0.96.
        return 1.0 - Math.Pow(Math.Max(simAverage / obsAverage, obsAverage / simAverage) - 1.0, 2);
    }

    private static double CalculateRRMSE(float[] @ref, float[] sim, double obsAverage)
    {
        double n = 0;

        for (int i = 0; i <= @ref.Length - 1; i++)
        {
            n += Math.Pow(@ref[i] - sim[i], 2);
        }

        // Divides by N - 1. For example, four errors of 1 give sqrt(4 / 3) ≈ 1.155, and with a
        // reference mean of 10 the result is ≈ 0.115. A single value gives a division by zero, so
        // the result is infinite or NaN.
        n /= @ref.Length - 1;
        n = Math.Pow(n, 0.5);

        return (n / obsAverage);
    }

    private static double CalculateRelativeVolumeBias(double obsAverage, double simAverage)
    {
        // Relative difference of the means. A simulated mean of 12 against 10 gives 0.2.
        return (simAverage - obsAverage) / obsAverage;
    }

    private static double CalculateNormalizedPeakError(float[] @ref, float[] sim)
    {
        // Both maxima start at 0, so series that are never positive leave them at 0 and the result
        // is NaN.
        double maxObs = 0;
        double maxSim = 0;

        for (int i = 0; i <= @ref.Length - 1; i++)
        {
            // The local named maxObs collects the simulated peak and maxSim collects the reference
            // peak. The result is (simulated peak - reference peak) / reference peak, so peaks of
            // 90 and 100 give -0.1.
            if (sim[i] > maxObs)
            {
                maxObs = sim[i];
            }
            if (@ref[i] > maxSim)
            {
                maxSim = @ref[i];
            }
        }

        return (maxObs - maxSim) / maxSim;
    }

    private double CalculatePSS(float[] @ref, float[] sim)
    {
        double TP = 0, FP = 0, FN = 0, TN = 0;

        for (int i = 0; i <= @ref.Length - 1; i++)
        {
            // Determine if reference (@ref) and simulation (sim) meet threshold
            // TP if both are >= thresholds
            // FP if ref < threshold but sim >= sim threshold
            // FN if ref >= threshold but sim < sim threshold
            // TN if both are < thresholds
            if (@ref[i] >= this.mThresholdRef.Value && sim[i] >= this.mThresholdSim.Value)
            {
                TP++;
            }
            else if (@ref[i] < this.mThresholdRef.Value && sim[i] >= this.mThresholdSim.Value)
            {
                FP++;
            }
            else if (@ref[i] >= this.mThresholdRef.Value && sim[i] < this.mThresholdSim.Value)
            {
                FN++;
            }
            else if (@ref[i] < this.mThresholdRef.Value && sim[i] < this.mThresholdSim.Value)
            {
                TN++;
            }
            else
            {
                // This should not happen under these definitions
                throw new NotImplementedException();
            }
        }

        // Avoid division by zero: if (TP + FN) or (FP + TN) = 0 => PSS undefined or 0
        if ((TP + FN) == 0 || (FP + TN) == 0)
        {
            return 0; // or double.NaN; 0 can be your "worst" threshold-based PSS
        }

        // PSS = (TP * TN - FP * FN) / [(TP + FN) * (FP + TN)]
        return (TP * TN - FP * FN) / ((TP + FN) * (FP + TN));
    }

    private double CalculateOverallAccuracy(float[] @ref, float[] sim)
    {
        // Counts elements where both series fall on the same side of their thresholds. For
        // example, 7 agreements out of 10 values give 0.7.
        int correctCount = 0;

        for (int i = 0; i <= @ref.Length - 1; i++)
        {
            // Prediction meets threshold if both are >= thresholds or both are < thresholds
            if ((@ref[i] >= this.mThresholdRef.Value && sim[i] >= this.mThresholdSim.Value) ||
                (@ref[i] < this.mThresholdRef.Value && sim[i] < this.mThresholdSim.Value))
            {
                correctCount++;
            }
            else if (@ref[i] < this.mThresholdRef.Value && sim[i] >= this.mThresholdSim.Value ||
                @ref[i] >= this.mThresholdRef.Value && sim[i] < this.mThresholdSim.Value)
            {
                // incorrect
            }
            else
            {
                // This should not happen under these definitions
                throw new NotImplementedException();
            }
        }

        // Accuracy = correctCount / total
        return (double)correctCount / (double)@ref.Length;
    }

    private double CalculateHSS(float[] @ref, float[] sim)
    {
        // Uses the same inclusive-threshold contingency counts as CalculatePSS.
        double TP = 0, FP = 0, FN = 0, TN = 0;

        for (int i = 0; i <= @ref.Length - 1; i++)
        {
            // Determine if reference (@ref) and simulation (sim) meet threshold
            // TP if both are >= thresholds
            // FP if ref < threshold but sim >= sim threshold
            // FN if ref >= threshold but sim < sim threshold
            // TN if both are < thresholds
            if (@ref[i] >= this.mThresholdRef.Value && sim[i] >= this.mThresholdSim.Value)
            {
                TP++;
            }
            else if (@ref[i] < this.mThresholdRef.Value && sim[i] >= this.mThresholdSim.Value)
            {
                FP++;
            }
            else if (@ref[i] >= this.mThresholdRef.Value && sim[i] < this.mThresholdSim.Value)
            {
                FN++;
            }
            else if (@ref[i] < this.mThresholdRef.Value && sim[i] < this.mThresholdSim.Value)
            {
                TN++;
            }
            else
            {
                // This should not happen under these definitions
                throw new NotImplementedException();
            }
        }

        // Avoid division by zero: if the denominator is 0 => HSS undefined or 0
        if ((((TP + FN) * (FN + TN)) + ((TP + FP) * (FP + TN))) == 0)
        {
            return 0; // or double.NaN; 0 can be your "worst" threshold-based HSS
        }

        // HSS = 2 * (TP * TN - FP * FN) / [(TP + FN) * (FN + TN) + (TP + FP) * (FP + TN)]
        return 2 * (TP * TN - FP * FN) / (((TP + FN) * (FN + TN)) + ((TP + FP) * (FP + TN)));
    }

    /// <summary>
    /// MinValueRatio: (g - qgi)/qgi
    /// Where:
    /// g = minimum value of the calibrated run
    /// qgi = minimum value of the observed flow series.
    /// </summary>
    /// <returns>Minimum Value Ratio as defined in Demirel et al (2018).</returns>
    private static double CalculateMinValueRatio(float[] @ref, float[] sim)
    {
        // Both minima start at 1e7, so values above that never register as a minimum.
        double maxObs = 10000000.0;
        double maxSim = 10000000.0;

        for (int i = 0; i <= @ref.Length - 1; i++)
        {
            // The local maxObs takes the simulated minimum and maxSim the reference minimum. The
            // result is (sim min - ref min) / ref min, so minima of 3 and 2 give 0.5. A reference
            // minimum of 0 gives an infinite or NaN result.
            if (sim[i] < maxObs)
            {
                maxObs = sim[i];
            }
            if (@ref[i] < maxSim)
            {
                maxSim = @ref[i];
            }
        }

        return (maxObs - maxSim) / maxSim;
    }

    /// <summary>
    /// NormalizedAmplitudeRatio: ((g - qmaxi) - (g - qgi))/(g - qgi)
    /// Where:
    /// g = minimum value of the calibrated run
    /// qmaxi = maximum value of the observed flow series
    /// qgi = minimum value of the observed flow series.
    /// </summary>
    /// <returns>Normalized Amplitude Ratio as defined in Demirel et al (2018).</returns>
    private static double CalculateNormalizedAmplitudeRatio(float[] @ref, float[] sim)
    {
        // Minima start at 1e7 and maxima at 0, so all ranges are taken within those seeds.
        double minObs = 10000000.0;
        double minSim = 10000000.0;
        double maxObs = 0;
        double maxSim = 0;

        for (int i = 0; i <= @ref.Length - 1; i++)
        {
            if (sim[i] < minObs)
            {
                minObs = sim[i];
            }
            if (@ref[i] < minSim)
            {
                minSim = @ref[i];
            }
            if (sim[i] > maxObs)
            {
                maxObs = sim[i];
            }
            if (@ref[i] > maxSim)
            {
                maxSim = @ref[i];
            }
        }

        // Relative difference of the ranges, read here as the simulated range against the
        // reference range. A simulated range of 1 to 11 (10) against a reference range of 2 to 10
        // (8) gives (10 - 8) / 8 = 0.25.
        return (maxObs - minObs - (maxSim - minSim)) / (maxSim - minSim);
    }

    /// <summary>
    /// LastValueRatio: (qwi - qgi)/qgi
    /// Where:
    /// qwi = last simulated value
    /// qgi = last observed value.
    /// </summary>
    /// <returns>Last Value Ratio as defined in Demirel et al (2018).</returns>
    private static double CalculateLastValueRatio(float[] @ref, float[] sim)
    {
        // Indexes both arrays with ref's last position and works in float precision. Last values
        // of 11 and 10 give 0.1, and a reference last value of 0 gives an infinite or NaN result.
        return (sim[@ref.Length - 1] - @ref[@ref.Length - 1]) / @ref[@ref.Length - 1];
    }

}
