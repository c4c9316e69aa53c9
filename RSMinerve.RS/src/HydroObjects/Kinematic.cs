/*
 * Routes flow along a channel reach of trapezoidal section with an explicit kinematic
 * finite-volume scheme over N equal sub-reaches. PrepareComputation must run first: it copies the
 * parameters into working fields and fills every sub-reach with the normal-height state for the
 * initial discharge. Each later ComputeOutput call advances the sub-reach volumes over one model
 * step in sub-steps sized by GetDtInternal. It then publishes the last sub-reach's flow as outflow
 * and derives upstream and downstream normal heights. The first call after preparation skips
 * routing, so the initial state is reported. Legacy text reading temporarily reorders the
 * parameter lists for pre-4 files.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Microsoft.Practices.Prism.Mvvm;
using RSMinerve.Base;
using RSMinerve.RS.HydroObjects.Base;

namespace RSMinerve.RS.HydroObjects
{
    public class Kinematic : HydroObject, IReach
    {
        private readonly Parameter mInflow;
        private readonly Parameter mOutflow;
        private readonly Parameter mLength;
        private readonly Parameter mWidth;
        private readonly Parameter mInverseSideSlope;
        private readonly Parameter mSlope;
        private readonly Parameter mStricklerCoefficient;
        private readonly Parameter mSubReaches;
        private readonly Parameter mQIni;
        private readonly Parameter mHDown;
        private readonly Parameter mHUp;

        /// <summary>
        /// Working copies of L, J0, K, QIni and N, overwritten in PrepareComputation; l, j0, k and
        /// nReaches also seed the parameter defaults in the constructor.
        /// </summary>
        private double l = 2000;
        private double j0 = 0.01;
        private double k = 30;
        private double qIni = 1;
        private int nReaches = 1;

        /// <summary>
        /// Cross-section shared by all sub-reaches; its B0 and m are set in PrepareComputation
        /// before any height, volume or flow is computed through it.
        /// </summary>
        private readonly SectionTrapeze mSection = new SectionTrapeze();

        /// <summary>
        /// Sub-reach length L / N, set in PrepareComputation.
        /// </summary>
        private double dx;
        private double ck;
        /// <summary>
        /// Courant limit for internal sub-steps; it also makes the starting sub-step mdt / 0.5,
        /// twice the model step.
        /// </summary>
        private const double maxCourant = 0.5;
        /// <summary>
        /// Model step passed to PrepareComputation; each routing call integrates exactly this span.
        /// </summary>
        private double mdt;
        /// <summary>
        /// Running inflow and outflow volumes, each step adding flow times mdt, e.g. 5 m3/s over 60
        /// s adds 300 m3.
        /// </summary>
        private double totalInflow;
        private double cumulativeOutflow;
        /// <summary>
        /// Per-sub-reach state: mh holds heights with N+1 entries (the last is set only at
        /// initialization), while mQt holds flows and volumeOfT holds volumes, N entries each.
        /// </summary>
        private double[] mh;
        private double[] mQt;
        private double[] volumeOfT;
        /// <summary>
        /// False until the first ComputeOutput after PrepareComputation, which reports the initial
        /// state without routing.
        /// </summary>
        private bool initialized = false;

        public Kinematic()
          : base(ObjectsType.Kinematic)
        {
            mInflow = new Parameter
            {
                Name = "QUp",
                Type = CategoryEnum.Flow,
                Unit = UnitEnum.CubicMetersPerSecond,
                Position = ParameterPosition.Upstream
            };
            Inputs.Add(mInflow);

            mOutflow = new Parameter
            {
                Name = "QDown",
                Type = CategoryEnum.Flow,
                Unit = UnitEnum.CubicMetersPerSecond,
                Position = ParameterPosition.Downstream
            };
            Outputs.Add(mOutflow);

            mLength = new Parameter
            {
                Name = "L",
                Type = CategoryEnum.Length,
                Unit = UnitEnum.Meters,
                Value = l
            };
            // Registers the default and the bounds 0 to 100000 under a key of object type plus
            // parameter name; the other parameters follow the same pattern.
            mLength.RegisterParameterData(Type + mLength.Name, "Length", mLength.Value, 0, 100000);
            Parameters.Add(mLength);

            mWidth = new Parameter
            {
                Name = "B0",
                Type = CategoryEnum.Width,
                Unit = UnitEnum.Meters,
                Value = 5
            };
            mWidth.RegisterParameterData(Type + mWidth.Name, "Width of the channel base", mWidth.Value, 0, 10000);
            Parameters.Add(mWidth);

            mInverseSideSlope = new Parameter
            {
                Name = "m",
                Type = CategoryEnum.None,
                Unit = UnitEnum.None,
                Value = 1
            };
            mInverseSideSlope.RegisterParameterData(Type + mInverseSideSlope.Name,
              "Side bank relation coefficient (1H/mV)", mInverseSideSlope.Value, 0.1, 1);
            Parameters.Add(mInverseSideSlope);

            mSlope = new Parameter
            {
                Name = "J0",
                Type = CategoryEnum.None,
                Unit = UnitEnum.None,
                Value = j0
            };
            mSlope.RegisterParameterData(Type + mSlope.Name, "Slope", mSlope.Value, 0.000001, 1);
            Parameters.Add(mSlope);

            mStricklerCoefficient = new Parameter
            {
                Name = "K",
                Type = CategoryEnum.None,
                Unit = UnitEnum.StricklerUnit,
                Value = k
            };
            mStricklerCoefficient.RegisterParameterData(Type + mStricklerCoefficient.Name, "Strickler coefficient",
              mStricklerCoefficient.Value, 10, 90);
            Parameters.Add(mStricklerCoefficient);

            mSubReaches = new Parameter
            {
                Name = "N",
                Type = CategoryEnum.None,
                Unit = UnitEnum.None,
                Value = nReaches
            };
            mSubReaches.RegisterParameterData(Type + mSubReaches.Name,
              "Number of reaches (spatial discretization of the equations)", mSubReaches.Value, 1, 1000);
            Parameters.Add(mSubReaches);

            mQIni = new Parameter
            {
                Name = "QIni",
                Type = CategoryEnum.Flow,
                Unit = UnitEnum.CubicMetersPerSecond,
                Value = 0.1
            };
            mQIni.RegisterParameterData(Type + mQIni.Name, "Initial discharge", mQIni.Value, 0, double.PositiveInfinity);
            // QIni is an initial state rather than a parameter; PrepareComputation uses it as the
            // starting flow of every sub-reach.
            InitialStates.Add(mQIni);

            // HDown and HUp are results only, never inputs or parameters; ComputeOutput fills them
            // each step.
            mHDown = new Parameter
            {
                Name = "HDown",
                Type = CategoryEnum.Height,
                Unit = UnitEnum.Meters
            };

            mHUp = new Parameter
            {
                Name = "HUp",
                Type = CategoryEnum.Height,
                Unit = UnitEnum.Meters
            };

            Results.Add(new Result(mOutflow) { InitializationParameter = mQIni });
            Results.Add(new Result(mInflow));
            Results.Add(new Result(mHDown));
            Results.Add(new Result(mHUp));
        }

        public Parameter Inflow => mInflow;

        public Parameter Outflow => mOutflow;

        public Parameter InitialFlow => mQIni;

        public Parameter Length => mLength;

        public Parameter Width => mWidth;

        public Parameter Slope => mSlope;

        public Parameter StricklerCoefficient => mStricklerCoefficient;

        public Parameter InverseSideSlope => mInverseSideSlope;

        public Parameter SubReaches => mSubReaches;

        internal override void CheckModelValidity()
        {
            base.CheckModelValidity();

            // Fatal only when both B0 and m are non-positive; either one positive passes this
            // check.
            if (mWidth.Value <= 0 & mInverseSideSlope.Value <= 0)
            {
                ValidMessage message = new ValidMessage
                {
                    Category = ValidMessage.MessageCategoryEnum.Fatal,
                    Message =
                    string.Format("{0} ({1}) has a trapezoidal section with {2} = {3} = 0", Description,
                      TypeDescription,
                      mWidth.Name, mInverseSideSlope.Name)
                };
                ModelValidity.Messages.Add(message);
            }

            if (mSlope.Value <= 0)
            {
                ValidMessage message = new ValidMessage
                {
                    Category = ValidMessage.MessageCategoryEnum.Fatal,
                    Message =
                      string.Format("{0} ({1}) should have a positive slope ({2} > 0).", Description, TypeDescription,
                      mSlope.Name)
                };
                ModelValidity.Messages.Add(message);
            }

            if (Convert.ToInt32(mSubReaches.Value) < 1)
            {
                ValidMessage message = new ValidMessage
                {
                    Category = ValidMessage.MessageCategoryEnum.Fatal,
                    Message =
                    string.Format("{0} ({1}) should have at least one subreach ({2} >= 1).", Description,
                      TypeDescription, mSubReaches.Name)
                };
                ModelValidity.Messages.Add(message);
            }

            // Notifies bound views that the validity and its category changed after messages were
            // added.
            OnPropertyChanged(() => this.ModelValidity);
            OnPropertyChanged(() => this.ModelValidityCategory);
        }

        internal override void PrepareComputation(double dt, double dtSave, int dtCount)
        {
            // Resetting the flag makes the next ComputeOutput report the fresh initial state
            // instead of routing.
            initialized = false;

            mdt = dt;

            qIni = mQIni.Value;
            l = mLength.Value;
            mSection.B0 = mWidth.Value;
            mSection.m = mInverseSideSlope.Value;
            j0 = mSlope.Value;
            k = mStricklerCoefficient.Value;
            nReaches = (int)mSubReaches.Value;

            // E.g. L = 2000 m with N = 4 gives dx = 500 m; N is truncated to an integer by the
            // cast above.
            dx = l / nReaches;

            mh = new double[nReaches + 1];
            mQt = new double[nReaches];
            volumeOfT = new double[nReaches];

            // init
            double h0 = mSection.NormalHeight(mQIni.Value, j0, k);
            // Each sub-reach starts at h0, the normal height for QIni, with flow QIni and volume
            // dx * mSection.A(h0).
            double volume0 = dx * mSection.A(h0);
            for (int i = 0; i <= nReaches; i++)
            {
                mh[i] = h0;
                if (i < nReaches)
                {
                    mQt[i] = qIni;
                }

                if (i < nReaches)
                {
                    volumeOfT[i] = volume0;
                }
            }

            base.PrepareComputation(dt, dtSave, dtCount);
        }

        internal override void ComputeOutput()
        {
            // The first call only marks initialization done, so the initial flows in mQt are
            // output unchanged; later calls route over mdt first.
            if (initialized)
            {
                GetFiniteVolumeResult();
            }
            else
            {
                initialized = true;
            }

            // Outflow is the last sub-reach's flow; HUp and HDown are normal heights of the inflow
            // and outflow, not routed values.
            mOutflow.Value = mQt.Last();
            mHUp.Value = mSection.NormalHeight(mInflow.Value, j0, k);
            mHDown.Value = mSection.NormalHeight(mOutflow.Value, j0, k);

            totalInflow += mInflow.Value * mdt;
            cumulativeOutflow += mOutflow.Value * mdt;

            // Rebuilds each height from its flow and each volume as dx * mSection.A(height), so
            // stored volumes follow the flows.
            for (int i = 0; i < nReaches; i++)
            {
                mh[i] = mSection.NormalHeight(mQt[i], j0, k);

                volumeOfT[i] = dx * mSection.A(mh[i]);
            }
            double totalOutflow = volumeOfT.Sum() + cumulativeOutflow;
            double error = Math.Abs((totalInflow - totalOutflow) / totalInflow);
            if (error > 0.01)
            {
                // Debug error computation
            }
            base.ComputeOutput();
        }


        [Obsolete("Write(StreamWriter sw) is obsolete, please use Write(XmlWriter xmlWriter) instead.")]
        internal override void Write(StreamWriter sw)
        {
            // The version written here is 4.001, so Read skips the pre-4 rearrangement when the
            // file is reloaded.
            sw.WriteLine("Kinematic");
            sw.WriteLine("4.001");
            base.Write(sw);
        }

        [Obsolete("Read(StreamReader sr) is obsolete, please use Read(XmlReader xmlReader) instead.", false)]
        internal override void Read(StreamReader sr)
        {
            double version = RSApplication.DoubleFromInvariantString(sr.ReadLine());

            // Below version 4 the lists are rearranged so base.Read fills them in the legacy
            // order. With only the constructor's six parameters, the first one (L) moves to index
            // 4, QIni to 5 and a temporary Zone to 6. This gives B0, m, J0, K, L, QIni, Zone, N.
            if (version < 4)
            {
                Parameter slope = Parameters[0];
                Parameters.RemoveAt(0);
                Parameters.Insert(4, slope);
                Parameters.Insert(5, InitialStates.First());
                InitialStates.Clear();

                Parameter zone = new Parameter
                {
                    Name = "Zone",
                    Type = CategoryEnum.None,
                    Unit = UnitEnum.None,
                    Value = 0
                };
                Parameters.Insert(6, zone);
            }

            base.Read(sr);

            // Undoes the rearrangement from the highest index down so earlier indices stay valid:
            // Zone becomes a string, QIni returns to InitialStates and the moved parameter returns
            // to index 0.
            if (version < 4)
            {
                Zone = RSApplication.ToInvariantString(Parameters[6].Value);
                Parameters.RemoveAt(6);
                InitialStates.Add(Parameters[5]);
                Parameters.RemoveAt(5);
                Parameter slope = Parameters[4];
                Parameters.RemoveAt(4);
                Parameters.Insert(0, slope);
            }
        }

        /// <summary>
        /// Each sub-step adds dt times (inflow minus outflow) to every cell. A cell's outflow is
        /// mSection.QnFromVolume of its own volume, and its inflow is the outflow of the cell
        /// above, or the reach inflow for the first cell. Sub-steps repeat until tInternal reaches
        /// mdt.
        /// </summary>
        private void GetFiniteVolumeResult()
        {
            double tInternal = 0;
            while (tInternal < mdt)
            {
                // A fresh array makes every flux in this sub-step use the volumes from before it.
                double[] newVolumes = new double[nReaches];
                var dt = GetDtInternal(tInternal);
                tInternal += dt;

                double qUpDownstream = mSection.QnFromVolume(volumeOfT[0], j0, k, dx);
                double qUpUpstream = mInflow.Value;
                newVolumes[0] = volumeOfT[0] + dt * (qUpUpstream - qUpDownstream);

                for (int i = 1; i < nReaches; i++)
                {
                    qUpUpstream = mSection.QnFromVolume(volumeOfT[i - 1], j0, k, dx);
                    qUpDownstream = mSection.QnFromVolume(volumeOfT[i], j0, k, dx);
                    newVolumes[i] = volumeOfT[i] + dt * (qUpUpstream - qUpDownstream);
                    // A volume driven negative by outflow exceeding storage plus inflow is clamped
                    // to zero.
                    if (newVolumes[i] < 0)
                    {
                        newVolumes[i] = 0;
                    }
                }

                volumeOfT = newVolumes;
                // Flows are recomputed from the new volumes, and GetDtInternal uses them to size
                // the next sub-step.
                for (int i = 0; i < nReaches; i++)
                {
                    mQt[i] = mSection.QnFromVolume(volumeOfT[i], j0, k, dx);
                    double height = mSection.NormalHeight(mQt[i], j0, k);
                    if (height > 15)
                    {
                        continue;
                    }
                }
            }
        }

        /// <summary>
        /// Starts at mdt / maxCourant, shrinks to dx / ck * maxCourant for the fastest sub-reach,
        /// is halved, then is clipped so sub-steps end exactly at mdt. E.g. mdt = 60 s, dx = 100 m
        /// and ck = 2 give 25 s, halved to 12.5 s. Four sub-steps reach 50 s, and the fifth is
        /// clipped to 10 s.
        /// </summary>
        private double GetDtInternal(double tInternal)
        {
            var dt = mdt / maxCourant;
            // With no positive flow no limit applies; the halved start value equals mdt, so one
            // sub-step covers the whole step.
            if (mQt.Max() > 0)
            {
                for (int i = 0; i < nReaches; i++)
                {
                    ck = mSection.Vn(mSection.NormalHeight(mQt[i], j0, k), j0, k);
                    var temp = dx / ck * maxCourant;
                    if (temp < dt)
                        dt = temp;
                }
            }
            dt *= 0.5; // Securite a cause des valeurs approximees de ck en milieu d'intervalle
            if (tInternal + dt > mdt)
            {
                dt = mdt - tInternal;
            }
            return dt;
        }
    }
}
