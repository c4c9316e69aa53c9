/*
 * Runs a soil moisture accounting model with upper and lower zone tension and free water stores
 * for one catchment, turning precipitation and potential evapotranspiration into surface, ground
 * and deep flows and actual evaporation. The constructor declares the inputs, outputs, bounded
 * parameters, initial states and result series. PrepareComputation has to run before the first
 * ComputeOutput: it loads the storages from the initial states and derives the area fractions and
 * per-step drainage fractions that ComputeOutput reads. Each ComputeOutput call works in
 * millimetres over the step, updates the six storage contents in place for the next call, and
 * converts the resulting depths back to rates.
 */
using System;
using System.IO;
using System.Xml;
using RSMinerve.RS.HydroObjects.Base;
using RSMinerve.Base;

namespace RSMinerve.RS.HydroObjects
{
    /// <summary>
    /// Implements IHydrologicalModel; the interface members that have no counterpart in this model
    /// return null (see the properties below).
    /// </summary>
    public class SAC : HydroObject, IHydrologicalModel
    {
        #region Private

        //input
        private readonly Parameter mP;
        /// <summary>
        /// Potential evapotranspiration input; like P, it is scaled by 1000 and by Dt in
        /// ComputeOutput to give a depth in mm for the step.
        /// </summary>
        private readonly Parameter mETP;
        //output
        private readonly Parameter mQtot;
        /// <summary>
        /// Surface part of the runoff: impervious runoff, Adimp runoff and upper-zone overflow,
        /// less any riparian evaporation that ground flow could not cover.
        /// </summary>
        private readonly Parameter mQsurf;
        /// <summary>
        /// Ground flow: interflow plus the share of lower-zone drainage that reaches the channel.
        /// </summary>
        private readonly Parameter mQGrnd;
        /// <summary>
        /// Actual evaporation, reported as a rate with no area scaling.
        /// </summary>
        private readonly Parameter mETR;
        /// <summary>
        /// Share of lower-zone drainage that Side diverts away from the channel; it is not part of
        /// Qtot.
        /// </summary>
        private readonly Parameter mQSubSurf;

        /// <summary>
        /// Surface, ground and deep depths in mm for the current step, overwritten on every
        /// ComputeOutput call before they are converted to flows.
        /// </summary>
        private double Qsurfun;
        private double QGrndun;
        private double Qsubsurfun;
        //paramètre
        private readonly Parameter mA; // Area (m2)
        private readonly Parameter mAdimp; //Percentage of additional impervious area
        private readonly Parameter mPctim; //Percentage of permanent impervious area
        private readonly Parameter mRiva; // Percentage of the riparian vegetative area

        private readonly Parameter mUztwMax; // Capacity of Upper Zone Tension Water storage (mm)
        private readonly Parameter mUzfwMax; // Capacity of Upper Zone Free Water storage (mm)
        private readonly Parameter mUzk; // Coefficient of drainage from UZ Free Water (1/d)
        /// <summary>
        /// Zperc and Rexp enter the percolation demand as 1 + Zperc * deficit^Rexp, where deficit
        /// is the unfilled share of the whole lower zone.
        /// </summary>
        private readonly Parameter mZperc; //Maximal percolation rate (-)
        private readonly Parameter mRexp; // Coefficient of the percolation equation (-)
        private readonly Parameter mPfree; //Fraction of percolated water from upper zone free water storage going directly to lower zone free water storages
        private readonly Parameter mLztwMax; // Capacity of Lower Zone Tension Water storage (mm)
        private readonly Parameter mLzfpMax; // Capacity of lower zone primary free water storage (mm)
        private readonly Parameter mLzfsMax; // Capacity of lower zonez free water supplementary storage (mm)
        /// <summary>
        /// Its share rs of the lower free capacity is held back when the target fill ratio is
        /// computed, so only free water above rs is moved into lower tension water.
        /// </summary>
        private readonly Parameter mRserv; //Fraction of lower zone free water not transferable to the lower zone tension water storage
        private readonly Parameter mLzpk; //Coefficient of drainage from lower zone primary free water storage(1/d)
        private readonly Parameter mLzsk; // Coefficient of drainage from lower zone supplemental free water storage(1/d)
        /// <summary>
        /// Lower-zone drainage is split as 1/(1+Side) to the channel and the rest to the deep flow;
        /// e.g. Side 0.5 and 3 mm of drainage give 2 mm to the channel and 1 mm deep.
        /// </summary>
        private readonly Parameter mSide; //Fraction of deep recharge which goes to the channel storage

        //etat initial
        private readonly Parameter mAdimcIni; //Initial tension water storage content of the impervious area fraction (mm)
        /// <summary>
        /// Initial contents are declared in metres and multiplied by 1000 in PrepareComputation,
        /// because all storage arithmetic runs in mm.
        /// </summary>
        private readonly Parameter mUztwcIni; //Initial tension water storage content of the permeable area (mm)
        private readonly Parameter mUzfwcIni; //Initial Upper Zone Free Water content (mm)
        private readonly Parameter mLztwcIni; //Initial Lower Zone Tension Water Storage content (mm)
        private readonly Parameter mLzfscIni; // Initial Lower Zone supplimentary Free Water storage content
        private readonly Parameter mLzfpcIni; // Initial Lower Zone primary Free Water storage content

        /// <summary>
        /// Total evaporation of the step in mm: permeable-area evaporation weighted by the pervious
        /// fraction, plus riparian and Adimp evaporation.
        /// </summary>
        private double mTet; //Total Evaporation (mm)
        /// <summary>
        /// Storage contents in mm, carried from one ComputeOutput call to the next;
        /// PrepareComputation resets them from the initial states.
        /// </summary>
        private double mUztwC; //Upper Zone Tension Water content (mm)
        private double mUzfwC; //Upper Zone Free Water content (mm)
        private double mLztwC; //Lower Zone Tension Water content (mm)
        private double mLzfsC; // Lower Zone supplimentary free water contenat
        private double mLzfpC; //lower zone primary Free Water content (mm)
        private double mAdimC; //Tension Water content of the Adimp area (mm)

        /// <summary>
        /// Result copies of the storages in metres. ComputeOutput writes them before it changes the
        /// contents, so each saved value is the content at the start of the step.
        /// </summary>
        private readonly Parameter mAdim; //Tension Water content of the Adimp area (mm) - result
        private readonly Parameter mUztw; //Upper Zone Tension Water content (mm) - result
        private readonly Parameter mUzfw; //Upper Zone Free Water content (mm) - result
        private readonly Parameter mLztw; //Lower Zone Tension Water content (mm) - result
        private readonly Parameter mLzfs; // Lower Zone Free Supplementary content (mm) - result
        private readonly Parameter mLzfp; // Lower Zone Free Primary content  (mm) - result

        /// <summary>
        /// Working copies of Adimp and Pctim after clamping and rescaling, plus the drainage
        /// fractions per step; PrepareComputation sets them and ComputeOutput only reads them.
        /// </summary>
        private double AdimpComput;
        private double PctimComput;
        private double uzkComput;
        private double lzpkComput;
        private double lzskComput;

        #endregion

        /// <summary>
        /// Each Parameter is added to Inputs, Outputs, Parameters or InitialStates; the six storage
        /// series are exposed only through Results.
        /// </summary>
        public SAC() : base(ObjectsType.SAC)
        {
            this.IsConvertible = true;

            //input 
            this.mP = new Parameter
            {
                Name = "P",
                Type = CategoryEnum.Precipitation,
                Unit = UnitEnum.MillimetersPerDay,
                Position = ParameterPosition.Upstream
            };
            Inputs.Add(this.mP);

            this.mETP = new Parameter
            {
                Name = "ETP",
                Type = CategoryEnum.ETP,
                Unit = UnitEnum.MillimetersPerDay,
                Position = ParameterPosition.Upstream
            };
            Inputs.Add(this.mETP);

            //outputs
            this.mQtot = new Parameter
            {
                Name = "Qtot",
                Type = CategoryEnum.Flow,
                Unit = UnitEnum.CubicMetersPerSecond,
                Position = ParameterPosition.Downstream
            };
            Outputs.Add(this.mQtot);

            this.mQsurf = new Parameter
            {
                Name = "Qsurf",
                Type = CategoryEnum.Flow,
                Unit = UnitEnum.CubicMetersPerSecond,
                Position = ParameterPosition.Downstream
            };
            Outputs.Add(this.mQsurf);

            this.mQGrnd = new Parameter
            {
                Name = "Qground",
                Type = CategoryEnum.Flow,
                Unit = UnitEnum.CubicMetersPerSecond,
                Position = ParameterPosition.Downstream
            };
            Outputs.Add(this.mQGrnd);

            this.mETR = new Parameter
            {
                Name = "ETR",
                Type = CategoryEnum.ETP,
                Unit = UnitEnum.MillimetersPerDay,
                Position = ParameterPosition.EveryWhere
            };
            Outputs.Add(this.mETR);

            this.mQSubSurf = new Parameter
            {
                Name = "QSubSurf",
                Type = CategoryEnum.Flow,
                Unit = UnitEnum.CubicMetersPerSecond,
                Position = ParameterPosition.Downstream
            };
            Outputs.Add(this.mQSubSurf);

            //parameters
            this.mA = new Parameter
            {
                Name = "A",
                Type = CategoryEnum.Surface,
                Unit = UnitEnum.SquaredKilometers,
                Value = 1.0e6
            };
            // The key is the object type followed by the parameter name; the bounds here run from
            // 0 upward with no limit.
            this.mA.RegisterParameterData(Type + this.mA.Name, "Surface", this.mA.Value, 0, double.PositiveInfinity);
            Parameters.Add(this.mA);

            //parameters
            this.mAdimp = new Parameter
            {
                Name = "Adimp",
                Type = CategoryEnum.None,
                Unit = UnitEnum.None,
                Value = 0
            };
            // Registered with an upper bound of 0.2; PrepareComputation still clamps values above
            // 1 and rescales when Adimp plus Pctim exceeds 1.
            this.mAdimp.RegisterParameterData(Type + this.mAdimp.Name, "Maximum fraction of an additional impervious area due to saturation",
                this.mAdimp.Value, 0, 0.2);
            Parameters.Add(this.mAdimp);

            //parameters
            this.mPctim = new Parameter
            {
                Name = "Pctim",
                Type = CategoryEnum.None,
                Unit = UnitEnum.None,
                Value = 0
            };
            this.mPctim.RegisterParameterData(Type + this.mPctim.Name, "Permanent impervious area fraction", this.mPctim.Value, 0, 0.05);
            Parameters.Add(this.mPctim);

            //parameters
            this.mRiva = new Parameter
            {
                Name = "Riva",
                Type = CategoryEnum.None,
                Unit = UnitEnum.None,
                Value = 0
            };
            this.mRiva.RegisterParameterData(Type + this.mRiva.Name, "Riparian vegetarian area fraction", this.mRiva.Value, 0, 0.2);
            Parameters.Add(this.mRiva);

            //parameters
            this.mUztwMax = new Parameter
            {
                Name = "UztwMax",
                Type = CategoryEnum.Height,
                Unit = UnitEnum.Millimeters,
                Value = 50
            };
            this.mUztwMax.RegisterParameterData(Type + this.mUztwMax.Name, "Upper Zone Tension Water capacity", this.mUztwMax.Value, 10, 150);
            Parameters.Add(this.mUztwMax);

            //parameters
            this.mUzfwMax = new Parameter
            {
                Name = "UzfwMax",
                Type = CategoryEnum.Height,
                Unit = UnitEnum.Millimeters,
                Value = 30
            };
            this.mUzfwMax.RegisterParameterData(Type + this.mUzfwMax.Name, "Upper Zone Free Water capacity", this.mUzfwMax.Value, 5, 100);
            Parameters.Add(this.mUzfwMax);

            //parameters
            this.mUzk = new Parameter
            {
                Name = "Uzk",
                Type = CategoryEnum.None,
                Unit = UnitEnum.PerDay,
                Value = 0.2
            };
            this.mUzk.RegisterParameterData(Type + this.mUzk.Name, "Interflow depletion rate from the Upper Zone Free Water storage", this.mUzk.Value, 0.1, 0.75);
            Parameters.Add(this.mUzk);

            //parameters
            this.mZperc = new Parameter
            {
                Name = "Zperc",
                Type = CategoryEnum.None,
                Unit = UnitEnum.None,
                Value = 10
            };
            this.mZperc.RegisterParameterData(Type + this.mZperc.Name, "Ratio of maximum and minimum percolation rates", this.mZperc.Value, 10, 350);
            Parameters.Add(this.mZperc);

            //parameters
            this.mRexp = new Parameter
            {
                Name = "Rexp",
                Type = CategoryEnum.None,
                Unit = UnitEnum.None,
                Value = 1.5
            };
            this.mRexp.RegisterParameterData(Type + this.mRexp.Name, "Shape parameter of the percolation curve", this.mRexp.Value, 1, 4);
            Parameters.Add(this.mRexp);

            //parameters
            this.mPfree = new Parameter
            {
                Name = "Pfree",
                Type = CategoryEnum.None,
                Unit = UnitEnum.None,
                Value = 0.1
            };
            this.mPfree.RegisterParameterData(Type + this.mPfree.Name, "Percolation fraction that goes directly to the Lower Zone Free Water storages", this.mPfree.Value, 0, 0.6);
            Parameters.Add(this.mPfree);

            //parameters
            this.mLztwMax = new Parameter
            {
                Name = "LztwMax",
                Type = CategoryEnum.Height,
                Unit = UnitEnum.Millimeters,
                Value = 100
            };
            this.mLztwMax.RegisterParameterData(Type + this.mLztwMax.Name, "Lower Zone Tension Water capacity", this.mLztwMax.Value, 50, 400);
            Parameters.Add(this.mLztwMax);

            //parameters
            this.mLzfpMax = new Parameter
            {
                Name = "LzfpMax",
                Type = CategoryEnum.Height,
                Unit = UnitEnum.Millimeters,
                Value = 150
            };
            this.mLzfpMax.RegisterParameterData(Type + this.mLzfpMax.Name, "Lower Zone primary Free Water capacity", this.mLzfpMax.Value, 30, 800);
            Parameters.Add(this.mLzfpMax);

            //parameters
            this.mLzfsMax = new Parameter
            {
                Name = "LzfsMax",
                Type = CategoryEnum.Height,
                Unit = UnitEnum.Millimeters,
                Value = 80
            };
            this.mLzfsMax.RegisterParameterData(Type + this.mLzfsMax.Name, "Lower Zone supplementary Free Water capacity", this.mLzfsMax.Value, 10, 400);
            Parameters.Add(this.mLzfsMax);

            //parameters
            this.mRserv = new Parameter
            {
                Name = "Rserv",
                Type = CategoryEnum.None,
                Unit = UnitEnum.None,
                Value = 0.3
            };
            this.mRserv.RegisterParameterData(Type + this.mRserv.Name, "Fraction of Lower Zone Free Water not transferable to Lower Zone Tension Water", this.mRserv.Value, 0, 1);
            Parameters.Add(this.mRserv);

            //parameters
            this.mLzpk = new Parameter
            {
                Name = "Lzpk",
                Type = CategoryEnum.None,
                Unit = UnitEnum.PerDay,
                Value = 0.03
            };
            this.mLzpk.RegisterParameterData(Type + this.mLzpk.Name, "Depletion rate of the Lower Zone primary Free Water storage", this.mLzpk.Value, 0.001, 0.3);
            Parameters.Add(this.mLzpk);

            //parameters
            this.mLzsk = new Parameter
            {
                Name = "Lzsk",
                Type = CategoryEnum.None,
                Unit = UnitEnum.PerDay,
                Value = 0.02
            };
            this.mLzsk.RegisterParameterData(Type + this.mLzsk.Name, "Depletion rate of the Lower Zone supplemental Free Water storage", this.mLzsk.Value, 0.02, 0.3);
            Parameters.Add(this.mLzsk);

            //parameters
            this.mSide = new Parameter
            {
                Name = "Side",
                Type = CategoryEnum.None,
                Unit = UnitEnum.None,
                Value = 0
            };
            this.mSide.RegisterParameterData(Type + this.mSide.Name, "Ratio of deep percolation from Lower Zone Free Water storages", this.mSide.Value, 0, 0.5);
            Parameters.Add(this.mSide);

            //ini state
            this.mAdimcIni = new Parameter
            {
                Name = "AdimIni",
                Type = CategoryEnum.Height,
                Unit = UnitEnum.Meters,
                Value = 0
            };
            // Initial-state entries go to InitialStates rather than Parameters; PrepareComputation
            // reads their values once per run.
            this.mAdimcIni.RegisterParameterData(Type + this.mAdimcIni.Name, "Initial Tension Water content of the Adimp area", this.mAdimcIni.Value, 0, double.PositiveInfinity);
            InitialStates.Add(this.mAdimcIni);

            //ini state
            this.mUztwcIni = new Parameter
            {
                Name = "UztwIni",
                Type = CategoryEnum.Height,
                Unit = UnitEnum.Meters,
                Value = 0
            };
            this.mUztwcIni.RegisterParameterData(Type + this.mUztwcIni.Name, "Initial Upper Zone Tension Water content", this.mUztwcIni.Value, 0, 150);
            InitialStates.Add(this.mUztwcIni);

            //ini state
            this.mUzfwcIni = new Parameter
            {
                Name = "UzfwIni",
                Type = CategoryEnum.Height,
                Unit = UnitEnum.Meters,
                Value = 0
            };
            this.mUzfwcIni.RegisterParameterData(Type + this.mUzfwcIni.Name, "Initial Upper Zone Free Water content", this.mUzfwcIni.Value, 0, 100);
            InitialStates.Add(this.mUzfwcIni);

            //ini state
            this.mLztwcIni = new Parameter
            {
                Name = "LztwIni",
                Type = CategoryEnum.Height,
                Unit = UnitEnum.Meters,
                Value = 0
            };
            this.mLztwcIni.RegisterParameterData(Type + this.mLztwcIni.Name, "Initial Lower Zone Tension Water content", this.mLztwcIni.Value, 0, 400);
            InitialStates.Add(this.mLztwcIni);

            //ini state
            this.mLzfpcIni = new Parameter
            {
                Name = "LzfpIni",
                Type = CategoryEnum.Height,
                Unit = UnitEnum.Meters,
                Value = 0
            };
            this.mLzfpcIni.RegisterParameterData(Type + this.mLzfpcIni.Name, "Initial Lower Zone Free supplementary content", this.mLzfpcIni.Value, 0, 800);
            InitialStates.Add(this.mLzfpcIni);

            //ini state
            this.mLzfscIni = new Parameter
            {
                Name = "LzfsIni",
                Type = CategoryEnum.Height,
                Unit = UnitEnum.Meters,
                Value = 0
            };
            this.mLzfscIni.RegisterParameterData(Type + this.mLzfscIni.Name, "Initial Lower Zone Free primary content", this.mLzfscIni.Value, 0, 400);
            InitialStates.Add(this.mLzfscIni);

            //results
            this.mAdim = new Parameter
            {
                Name = "Adim",
                Type = CategoryEnum.Height,
                Unit = UnitEnum.Meters
            };

            this.mUztw = new Parameter
            {
                Name = "Uztw",
                Type = CategoryEnum.Height,
                Unit = UnitEnum.Meters
            };

            this.mUzfw = new Parameter
            {
                Name = "Uzfw",
                Type = CategoryEnum.Height,
                Unit = UnitEnum.Meters
            };

            this.mLztw = new Parameter
            {
                Name = "Lztw",
                Type = CategoryEnum.Height,
                Unit = UnitEnum.Meters
            };

            this.mLzfp = new Parameter
            {
                Name = "Lzfp",
                Type = CategoryEnum.Height,
                Unit = UnitEnum.Meters
            };

            this.mLzfs = new Parameter
            {
                Name = "Lzfs",
                Type = CategoryEnum.Height,
                Unit = UnitEnum.Meters
            };

            // Flow and ETR results wrap the output parameters; the storage results are flagged
            // CannotAverage and linked to their matching initial-state parameter.
            Results.Add(new Result(this.mQtot));
            Results.Add(new Result(this.mQsurf));
            Results.Add(new Result(this.mQGrnd));
            Results.Add(new Result(this.mETR));
            Results.Add(new Result(this.mQSubSurf));
            Results.Add(new Result(this.mAdim) { CannotAverage = true, InitializationParameter = this.mAdimcIni });
            Results.Add(new Result(this.mUztw) { CannotAverage = true, InitializationParameter = this.mUztwcIni });
            Results.Add(new Result(this.mUzfw) { CannotAverage = true, InitializationParameter = this.mUzfwcIni });
            Results.Add(new Result(this.mLztw) { CannotAverage = true, InitializationParameter = this.mLztwcIni });
            Results.Add(new Result(this.mLzfp) { CannotAverage = true, InitializationParameter = this.mLzfpcIni });
            Results.Add(new Result(this.mLzfs) { CannotAverage = true, InitializationParameter = this.mLzfscIni });
        }


        #region Properties

        /// <summary>
        /// Only precipitation, evapotranspiration, area and runoff map to this model; every other
        /// member returns null, so callers going through IHydrologicalModel must handle null.
        /// </summary>
        public Parameter Precipitation => this.mP;
        public Parameter Temperature => null;
        public Parameter Evapotranspiration => this.mETP;
        public Parameter Area => this.mA;
        public Parameter S => null;
        public Parameter CFR => null;
        public Parameter SInt => null;
        public Parameter SMin => null;
        public Parameter SPh => null;
        public Parameter ThetaCri => null;
        public Parameter L => null;
        public Parameter Jo => null;
        public Parameter Kr => null;
        public Parameter bp => null;
        public Parameter Tcp1 => null;
        public Parameter Tcp2 => null;
        public Parameter Tcf => null;
        public Parameter Runoff => this.mQtot;
        public Parameter SWEIni => null;
        public Parameter ThetaIni => null;
        public Parameter HrIni => null;

        #endregion

        #region IHydrologicalModel Members

        /// <summary>
        /// Prepares a run so that it starts from the initial states and not from the contents left
        /// by the previous step; it fixes the fractions that ComputeOutput relies on.
        /// </summary>
        internal override void PrepareComputation(double dt, double dtSave, int dtCount)
        {
            // Base preparation runs first; the drainage fractions below read this.Dt.
            base.PrepareComputation(dt, dtSave, dtCount);

            //initialization
            this.mAdimC = this.mAdimcIni.Value * 1000;
            this.mUztwC = this.mUztwcIni.Value * 1000;
            this.mUzfwC = this.mUzfwcIni.Value * 1000;
            this.mLztwC = this.mLztwcIni.Value * 1000;
            this.mLzfpC = this.mLzfpcIni.Value * 1000;
            this.mLzfsC = this.mLzfscIni.Value * 1000;

            // Correction of parameter 
            this.AdimpComput = this.mAdimp.Value;
            this.PctimComput = this.mPctim.Value;
            // Each fraction is capped at 1 before the two are combined.
            if (this.AdimpComput > 1)
            {
                this.AdimpComput = 1;
            }

            if (this.PctimComput > 1)
            {
                this.PctimComput = 1;
            }

            // If together they exceed 1, both are divided by their sum so that the pervious
            // fraction 1 - Pctim - Adimp stays non-negative; e.g. 0.8 and 0.6 become about 0.571
            // and 0.429.
            if (this.AdimpComput + this.PctimComput > 1)
            {
                var diviseur = this.AdimpComput + this.PctimComput;
                this.AdimpComput /= diviseur;
                this.PctimComput /= diviseur;
            }

            // Daily rates become fractions per step as rate * Dt / 86400; e.g. Uzk 0.2 with Dt
            // 3600 gives about 0.00833. The cap 86400 / dt keeps rate * dt / 86400 at most 1, so
            // when Dt equals dt the base 1 - fraction used in ComputeOutput powers is not
            // negative.
            this.uzkComput = Math.Min(86400 / dt, this.mUzk.Value) * this.Dt / 86400;
            this.lzpkComput = Math.Min(86400 / dt, this.mLzpk.Value) * this.Dt / 86400;
            this.lzskComput = Math.Min(86400 / dt, this.mLzsk.Value) * this.Dt / 86400;

        }

        /// <summary>
        /// Advances the model by one step of length Dt. It updates the storages in place and sets
        /// every output.
        /// </summary>
        internal override void ComputeOutput()
        {

            #region Initialisation

            // Storage results are written before this step alters the contents, converted from mm
            // to metres.
            this.mAdim.Value = this.mAdimC / 1000;
            this.mUztw.Value = this.mUztwC / 1000;
            this.mUzfw.Value = this.mUzfwC / 1000;
            this.mLztw.Value = this.mLztwC / 1000;
            this.mLzfp.Value = this.mLzfpC / 1000;
            this.mLzfs.Value = this.mLzfsC / 1000;

            // Input rates become depths in mm over the step by scaling with 1000 and Dt; the same
            // factors are divided out when the outputs are set.
            double p = this.mP.Value * 1000 * this.Dt;
            double eps = this.mETP.Value * 1000 * this.Dt;

            // Variable
            double p30, p29, ut0, ut1, ut2, ud, et1, rp, rs, rsep, rsep0, E, delt1H, et1H, recup1, recup1H, recup2, un1, un2, un3;
            double kuzfwH, rapptot, rapptot1, repomp, repomp1, perc0, perc1, perc2, rapm, reserv, retard, hrap, hrlap, hrap1, separ;
            double tus1, qsurf, qinter, qadimp, advp, TEt, RD, Qsubsurfun1, Qtotal, Eriva;
            int un0;

            // Permeable area fraction
            double pervious = 1.0 - this.PctimComput - this.AdimpComput;

            #endregion

            #region SACRAMENTO_MODEL

            #region UPPER_ZONE_SIMULATION

            // Evaporation from the permeable area 

            // Upper Zone
            ut0 = eps * (this.mUztwC / this.mUztwMax.Value);
            // Upper tension water evaporates in proportion to its fill ratio, and ut1 is the
            // demand left over; e.g. eps 4 mm with Uztw 25 of 50 gives ut0 2 and ut1 2.
            ut1 = eps - ut0;
            this.mUztwC -= ut0;

            // This happens only when eps exceeds UztwMax. The overdraft is given back to ut0, and
            // the unmet demand is taken from upper free water as far as that store holds.
            if (this.mUztwC < 0)
            {
                ut0 += this.mUztwC;
                this.mUztwC = 0;
                ut1 = eps - ut0;
                if (this.mUzfwC >= ut1)
                {
                    ut2 = ut1;
                    this.mUzfwC -= ut2;
                    ut1 = 0;
                }
                else
                {
                    ut2 = this.mUzfwC;
                    this.mUzfwC = 0;
                    ut1 -= ut2;
                }
            }
            else
                ut2 = 0;

            // When tension water is relatively drier than free water, both are set to the same
            // fill ratio while the total is kept; e.g. Uztw 10/50 and Uzfw 15/30 give ratio 25/80
            // = 0.3125, that is 15.625 and 9.375 mm.
            if (this.mUztwC / this.mUztwMax.Value < this.mUzfwC / this.mUzfwMax.Value)
            {
                ud = (this.mUztwC + this.mUzfwC) / (this.mUztwMax.Value + this.mUzfwMax.Value);
                this.mUztwC = this.mUztwMax.Value * ud;
                this.mUzfwC = this.mUzfwMax.Value * ud;
            }

            // Residues below 1e-6 mm are zeroed.
            if (this.mUztwC < 0.000001) this.mUztwC = 0;
            if (this.mUzfwC < 0.000001) this.mUzfwC = 0;

            // Lower Zone
            et1 = ut1 * (this.mLztwC / (this.mUztwMax.Value + this.mLztwMax.Value));
            // Lower tension water meets the remaining demand ut1 in proportion to LztwC over the
            // sum of both tension capacities; the clamp below limits et1 to the content available.
            this.mLztwC -= et1;

            if (this.mLztwC < 0)
            {
                et1 += this.mLztwC;
                this.mLztwC = 0;
            }

            // Recharge the LZ in order balance the Ut-LZ and UZ
            rp = this.mLztwC / this.mLztwMax.Value;
            // rs is the part of the lower free capacity held back by Rserv, and rsep is the fill
            // ratio of the whole lower zone above that reserve.
            rs = this.mRserv.Value * (this.mLzfpMax.Value + this.mLzfsMax.Value);
            rsep = (this.mLztwC + this.mLzfpC + this.mLzfsC - rs) /
                   (this.mLztwMax.Value + this.mLzfpMax.Value + this.mLzfsMax.Value - rs);

            // When lower tension water is relatively drier, water moves from supplementary free
            // water, then from primary if supplementary runs out, until the tension ratio reaches
            // rsep; e.g. Lztw 20/100, Lzfp 100/150, Lzfs 40/80 and Rserv 0.3 give rs 69, rsep
            // about 0.349 and about 14.9 mm moved.
            if (rp < rsep)
            {
                rsep0 = (rsep - rp) * this.mLztwMax.Value;
                this.mLztwC += rsep0;
                this.mLzfsC -= rsep0;

                if (this.mLzfsC < 0)
                {
                    this.mLzfpC += this.mLzfsC;
                    this.mLzfsC = 0;
                }
            }

            if (this.mLztwC < 0.000001) this.mLztwC = 0;

            // Evaporation from the Adimp area
            E = ut0 + (ut1 + ut2) * ((this.mAdimC - ut0 - this.mUztwC) / (this.mUztwMax.Value + this.mLztwMax.Value));

            // E is the evaporation charged to the Adimp area: ut0 plus a share of the remaining
            // losses, weighted by how far AdimC exceeds the upper tension content. It is limited
            // to AdimC and then scaled to the Adimp fraction.
            this.mAdimC -= E;

            if (this.mAdimC < 0)
            {
                E += this.mAdimC;
                this.mAdimC = 0;
            }

            E *= this.AdimpComput;

            // Percolation and runoff of the impervious 30 ;
            p30 = p * this.PctimComput;

            /***************WATER INPUT INTO THE TENSION STORAGE(ITS) WHEN RAINFALL****************/

            p29 = p - this.mUztwMax.Value + this.mUztwC;

            // p29 is the rain beyond the free space in upper tension water. Rain that fits is
            // absorbed in full; otherwise the store is filled and the excess goes on, e.g. Uztw 45
            // of 50 with p 8 gives p29 3.
            if (p29 < 0)
            {
                this.mUztwC += p;
                p29 = 0;
            }
            else
            {
                this.mUztwC = this.mUztwMax.Value;
            }

            // The Adimp area absorbs the same amount p - p29 as the tension store.
            this.mAdimC += p - p29;

            // Water distribution 

            tus1 = 0;
            // Accumulators for the sub-step loop, all in mm: tus1 for lower-zone drainage, qsurf
            // for overflow runoff, qinter for interflow and qadimp for Adimp runoff.
            qsurf = 0;
            qinter = 0;
            qadimp = 0;
            ud = 0;

            // Number of increments for one time step
            un0 = Convert.ToInt32(1.0 + 0.2 * (this.mUzfwC + p29));
            // The number of sub-steps grows by one per 5 mm of free water plus excess.
            // Convert.ToInt32 rounds to nearest with ties to even, so Uzfw 10 and p29 3 give 3.6,
            // thus 4 sub-steps. un2 is the excess fed in during each sub-step.
            un1 = 1.0 / un0;
            un2 = p29 / un0;
            // Sub-step fractions are chosen so that un0 sub-steps compound to the whole-step
            // fraction: (1 - un3)^un0 equals 1 - uzkComput, and the same holds for recup1H and
            // recup2.
            un3 = 1.0 - Math.Pow(1 - this.uzkComput, un1);
            recup1H = 1.0 - Math.Pow(1 - this.lzpkComput, un1);
            recup2 = 1.0 - Math.Pow(1 - this.lzskComput, un1);

            // Loop on time step
            for (int un4 = 1; un4 <= un0; ++un4)
            {
                /*******************COMPUTING THE ADIMP AREA CONTRIBUTION TO THE RUNOFF***************/
                ud = 0;
                // delt1H is how far the Adimp content exceeds the upper tension content, relative
                // to LztwMax. et1H, the runoff share of this sub-step's excess, grows with its
                // square; e.g. delt1H 0.5 and un2 0.75 give 0.1875.
                delt1H = (this.mAdimC - this.mUztwC) / this.mLztwMax.Value;
                if (delt1H < 0)
                    delt1H = 0;
                et1H = un2 * (Math.Pow(delt1H, 2.0));

                /*************COMPUTING THE DRAINAGES (LZ STORAGES) AND THE CHANNEL INFLOW**********/

                // Computing the Primary Zone Channel Flow
                recup1 = this.mLzfpC * recup1H;
                // Primary free water drains a fixed fraction each sub-step, and a remainder of
                // 1e-6 mm or less is drained in full; supplementary water below follows the same
                // pattern.
                this.mLzfpC -= recup1;
                if (this.mLzfpC <= 0.000001)
                {
                    recup1 += this.mLzfpC;
                    this.mLzfpC = 0;
                }

                // tus1 sums both drainages over all sub-steps; it is weighted by the pervious
                // fraction only after the loop.
                tus1 += recup1;

                // Computing the Secondary Zone Channel Flow
                recup1 = this.mLzfsC * recup2;
                this.mLzfsC -= recup1;
                if (this.mLzfsC <= 0.000001)
                {
                    recup1 += this.mLzfsC;
                    this.mLzfsC = 0;
                }

                tus1 += recup1;

                /********WATER BUDGET BALANCE IN THE UPPER ZONE(UZ)****************/
                /************UZ OVERFLOW(ALL TIME STEP)****************************/

                if (un2 + this.mUzfwC <= 0.01)
                {
                    // With 0.01 mm or less of water, the excess is simply added, and percolation
                    // and interflow are skipped for this sub-step.
                    this.mUzfwC += un2;
                }
                else
                {
                    // Free water ratio
                    kuzfwH = this.mLzfpMax.Value * recup1H + this.mLzfsMax.Value * recup2;
                    // The percolation demand is the drainage the lower free stores would give if
                    // full, times the upper free fill ratio, raised by the deficit term; e.g. base
                    // 0.214, ratio 0.5, deficit 0.6, Zperc 10 and Rexp 1.5 give about 0.604 mm
                    // before the cap.
                    rapptot = kuzfwH * (this.mUzfwC / this.mUzfwMax.Value);
                    repomp1 = 1.0 - (this.mLztwC + this.mLzfpC + this.mLzfsC) /
                              (this.mLztwMax.Value + this.mLzfpMax.Value + this.mLzfsMax.Value);

                    // Computing the increase of percolation if repom > 0
                    perc1 = 1.0;
                    perc2 = 1.0;

                    rapptot = rapptot * (1.0 + this.mZperc.Value * Math.Pow(repomp1, this.mRexp.Value)) * perc1;

                    // Percolation cannot exceed the UZ free water content
                    if (rapptot >= this.mUzfwC)
                    {
                        rapptot = this.mUzfwC;
                    }

                    this.mUzfwC -= rapptot;

                    // If LZ overflow put extra water back into the UZ free water
                    repomp = this.mLztwC + this.mLzfpC + this.mLzfsC +
                             rapptot - this.mLztwMax.Value - this.mLzfpMax.Value - this.mLzfsMax.Value;
                    if (repomp > 0)
                    {
                        rapptot -= repomp;
                        this.mUzfwC += repomp;
                    }

                    // Interflow from the UZ free water
                    perc0 = this.mUzfwC * un3 * perc2;
                    // Interflow is drawn after percolation, from what upper free water still
                    // holds, at the sub-step fraction un3.
                    qinter += perc0;
                    this.mUzfwC -= perc0;
                    // Of the percolation, 1 - Pfree first fills lower tension water; its overflow
                    // plus the Pfree share form reserv for the free stores.
                    rapm = rapptot * (1.0 - this.mPfree.Value);

                    // Put percolation into the LZTW
                    if (rapm + this.mLztwC <= this.mLztwMax.Value)
                    {
                        this.mLztwC += rapm;
                        reserv = 0;
                    }
                    else
                    {
                        reserv = rapm + this.mLztwC - this.mLztwMax.Value;
                        this.mLztwC = this.mLztwMax.Value;
                    }

                    reserv += rapptot * this.mPfree.Value;

                    // If percolation is equal to 0, skip computing the free water distribution
                    // between the primary and secondary storages
                    if (reserv != 0)
                    {
                        // retard is the primary store's share of the lower free capacity. hrap1
                        // raises that share when the primary store is relatively emptier, capped
                        // at 1; e.g. retard 0.652 with fills 0.4 and 0.8 gives about 0.978.
                        retard = this.mLzfpMax.Value / (this.mLzfpMax.Value + this.mLzfsMax.Value);

                        // Computing the free water ratio on LZ storages
                        hrap = this.mLzfpC / this.mLzfpMax.Value;
                        hrlap = this.mLzfsC / this.mLzfsMax.Value;

                        // Recomputing the ratio and adjusting it
                        hrap1 = retard * 2.0 * (1.0 - hrap) / (1.0 - hrap + (1.0 - hrlap));
                        if (hrap1 > 1.0) hrap1 = 1.0;

                        // Distribute percolation between primary and secondary LZ storage
                        rapptot1 = reserv * hrap1;
                        // separ goes to supplementary water, and what it cannot hold is sent to
                        // the primary store instead; the primary store's own overflow ends in
                        // lower tension water.
                        separ = reserv - rapptot1;
                        this.mLzfsC += separ;
                        if (this.mLzfsC > this.mLzfsMax.Value)
                        {
                            separ = separ - this.mLzfsC + this.mLzfsMax.Value;
                            this.mLzfsC = this.mLzfsMax.Value;
                        }

                        this.mLzfpC += reserv - separ;
                        if (this.mLzfpC > this.mLzfpMax.Value)
                        {
                            repomp1 = this.mLzfpC - this.mLzfpMax.Value;
                            this.mLztwC += repomp1;
                            this.mLzfpC = this.mLzfpMax.Value;
                        }
                    }

                    // Excess is added to upper free water only after percolation and interflow.
                    // Beyond capacity, the overflow runs off from the pervious fraction, and the
                    // part not covered by et1H/un2 also runs off from the Adimp fraction.
                    if (un2 != 0)
                    {
                        if (un2 + this.mUzfwC <= this.mUzfwMax.Value)
                        {
                            this.mUzfwC += un2;
                        }
                        else
                        {
                            // UZ free water overflow
                            advp = un2 + this.mUzfwC - this.mUzfwMax.Value;
                            this.mUzfwC = this.mUzfwMax.Value;

                            qsurf += advp * pervious;
                            // ud keeps this value for the Adimp content update below; it is reset
                            // to 0 at the top of each sub-step.
                            ud = advp * (1.0 - et1H / un2);
                            qsurf += ud * this.AdimpComput;
                        }
                    }
                }

                // Update of the Adimp area content
                this.mAdimC = this.mAdimC + un2 - et1H - ud;
                // Adimp content is capped at the total tension capacity, and water above that cap
                // is added to et1H, so it becomes Adimp runoff.
                if (this.mAdimC > this.mUztwMax.Value + this.mLztwMax.Value)
                {
                    et1H = et1H + this.mAdimC - (this.mUztwMax.Value + this.mLztwMax.Value);
                    this.mAdimC = this.mUztwMax.Value + this.mLztwMax.Value;
                }

                // Adimp runoff is weighted by the Adimp fraction here, while the pervious-area
                // terms are weighted after the loop.
                qadimp += et1H * this.AdimpComput;
                if (this.mAdimC < 0.000001) this.mAdimC = 0;
            }

            /**********************WATER BALANCE RELATED CHANNEL FLOW*************************/

            // Total evaporation from the permeable area
            TEt = ut0 + ut2 + et1;

            // Interflow on the permeable area
            qinter *= pervious;

            // Drainage from the LZ storages per time step
            RD = tus1 * pervious;

            // LZ drainage reaching the channel (the rest goes to the Side)
            Qsubsurfun1 = RD * (1.0 / (1.0 + this.mSide.Value));

            // SEND THE CHANNEL OUTFLOW OUT OF THE BASIN
            Qtotal = p30 + qadimp + qsurf + qinter + Qsubsurfun1;
            // Ground flow combines interflow with the channel share of lower drainage. Surface
            // flow is everything else: impervious runoff p30, Adimp runoff and overflow runoff.
            QGrndun = qinter + Qsubsurfun1;
            Qsurfun = Qtotal - QGrndun;

            // Evaporation from riparian vegetation
            Eriva = (eps - TEt) * this.mRiva.Value;
            // Riparian evaporation takes Riva of the demand that permeable evaporation left unmet.
            // Qtotal only bounds it by the runoff available, since the reported total is rebuilt
            // from Qsurfun and QGrndun.
            Qtotal -= Eriva;
            if (Qtotal < 0)
            {
                Eriva += Qtotal;
                Qtotal = 0;
            }

            // The riparian loss is charged to ground flow first and any shortfall to surface flow,
            // which is floored at 0.
            QGrndun -= Eriva;
            if (QGrndun < 0)
            {
                Qsurfun += QGrndun;
                QGrndun = 0;
                if (Qsurfun < 0)
                {
                    Qsurfun = 0;
                }
            }

            // Permeable evaporation is area-weighted only here, after Eriva has used the
            // unweighted value.
            TEt *= pervious;
            this.mTet = TEt + Eriva + E;

            #endregion

            // Adimp content is kept at least equal to the upper tension content for the next step.
            if (this.mAdimC < this.mUztwC)
            {
                this.mAdimC = this.mUztwC;
            }

            // ******************************************************
            Qsubsurfun = RD - Qsubsurfun1;
            // Depths in mm become flows by multiplying by area and dividing by 1000 and by Dt;
            // e.g. 2 mm on an area of 1e6 over 3600 gives about 0.556. Qtot leaves out the deep
            // share Qsubsurfun.
            this.mQtot.Value = (Qsurfun + QGrndun) * this.mA.Value / 1000 / this.Dt;
            this.mQsurf.Value = Qsurfun * this.mA.Value / 1000 / this.Dt;
            this.mQGrnd.Value = QGrndun * this.mA.Value / 1000 / this.Dt;
            // ETR is not multiplied by area, so it remains a depth per time.
            this.mETR.Value = this.mTet / 1000 / this.Dt;
            this.mQSubSurf.Value = Qsubsurfun * this.mA.Value / 1000 / this.Dt;
            #endregion
            // Base output handling runs only after every value of this step is set.
            base.ComputeOutput();
        }

        #endregion

        #region File Members

        [Obsolete("Read(StreamReader sr) is obsolete, please use Read(XmlReader xmlReader) instead.", false)]
        internal override void Read(StreamReader sr)
        {
            // One header line is consumed before the base reader continues.
            sr.ReadLine();
            base.Read(sr);
        }

        [Obsolete("Write(StreamWriter sw) is obsolete, please use Write(XmlWriter xmlWriter) instead.")]
        internal override void Write(StreamWriter sw)
        {
            // Two header lines, the type name and a format tag, come before the base data.
            sw.WriteLine("SAC");
            sw.WriteLine("4.001");
            base.Write(sw);
        }


        #endregion
    }
}
