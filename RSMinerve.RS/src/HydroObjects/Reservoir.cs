/*
 * Simulates a reservoir as a storage node: each time step the volume changes by inflow minus
 * outflow times the step, and the level is read back from a height-volume table. The constructor
 * wires up the inputs, outputs, initial states and results. CheckInputValidity decides whether the
 * starting level comes from the sensor or from HIni, and PrepareComputation then uses that choice
 * to seed the level, the volume and the statistics. When the sensor covers the start date,
 * AdvanceTime also derives a measured level, a measured volume and an adjusted inflow from the
 * sensor series. CheckResultValidity warns about negative volumes or volumes above the table's
 * last volume, and the stream Read/Write pair keeps older file layouts readable.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using RSMinerve.Base;
using RSMinerve.DB;
using RSMinerve.RS.HydroObjects.Base;

namespace RSMinerve.RS.HydroObjects
{

    #region Reservoir

    /// <summary>
    /// Sensor, SensorValue and SensorName are used below but not declared here, so they come from
    /// the base chain.
    /// </summary>
    public class Reservoir : HydroObjectWithSensor
    {

        private readonly Parameter mQin;
        private readonly Parameter mQout;
        private readonly Parameter mHIni;
        private readonly Parameter mHvarIni;
        private readonly Parameter mH;
        private readonly Parameter mVol;
        private readonly Result mLevelResult;
        private readonly Result mLevelVariationResult;
        private readonly Result mMeasuredLevelResult;
        private readonly Result mMeasuredVolumeResult;
        private readonly Result mAdjustedInflowResult;
        /// <summary>
        /// Height-volume table, with X as level in meters and Y as volume in cubic meters;
        /// Interpolate maps level to volume and InverseInterpolate maps volume to level. The first
        /// and last points are treated as the lowest and highest level, so the points are expected
        /// in rising X order.
        /// </summary>
        private readonly DataPoints mHV = new DataPoints();
        private readonly Parameter mAdjustedInflow;
        private readonly Parameter mMeasuredLevel;
        private readonly Parameter mMeasuredVolume;
        private readonly Parameter mLevelVariation;

        /// <summary>
        /// Starting level chosen in PrepareComputation, taken either from the sensor or from HIni.
        /// </summary>
        private double mLevel;
        /// <summary>
        /// Measured volume from the previous step, kept so AdvanceTime can difference it into an
        /// adjusted inflow.
        /// </summary>
        private double mMeasuredVolTMinusDt;

        #region Hidden utility properties
        /// <summary>
        /// Set by CheckInputValidity and read by PrepareComputation and AdvanceTime, so
        /// CheckInputValidity has to run first for each computation.
        /// </summary>
        private bool mDBIsUsedForIC;
        private double mHFromDB;
        #endregion

        #region Statistics
        /// <summary>
        /// Running extremes of the simulated volume, seeded in PrepareComputation, updated every
        /// step and checked in CheckResultValidity.
        /// </summary>
        private double mVolumeMin;
        private double mVolumeMax;
        /// <summary>
        /// Volume of the last H-V point, used as the upper bound for the overflow warning.
        /// </summary>
        private double mReservoirCapacity;
        #endregion

        public Reservoir() :
            base(ObjectsType.Reservoir)
        {
            SensorCategory = CategoryEnum.Height;
            SensorUnit = UnitEnum.Meters;
            IsStateDependent = true;

            mHV.ParameterX.Initialize("H", CategoryEnum.Height, UnitEnum.Meters);
            mHV.ParameterY.Initialize("Vol", CategoryEnum.Volume, UnitEnum.CubicMeters);
            mHV.Description = "H-V";
            Series.Add(mHV);

            mQin = new Parameter
            {
                Name = "QIn",
                Type = CategoryEnum.Flow,
                Unit = UnitEnum.CubicMetersPerSecond,
                Position = ParameterPosition.Upstream,
                Flow = FlowEnum.Water
            };
            Inputs.Add(mQin);
            mQout = new Parameter
            {
                Name = "QOut",
                Type = CategoryEnum.Flow,
                Unit = UnitEnum.CubicMetersPerSecond,
                Position = ParameterPosition.Downstream,
                Flow = FlowEnum.Water
            };
            Inputs.Add(mQout);

            mH = new Parameter
            {
                Name = "H",
                Type = CategoryEnum.Height,
                Unit = UnitEnum.Meters,
                Position = ParameterPosition.EveryWhere,
                Flow = FlowEnum.Data
            };
            Outputs.Add(mH);
            mVol = new Parameter
            {
                // ReSharper disable once StringLiteralTypo
                Name = "Vol",
                Type = CategoryEnum.Volume,
                Unit = UnitEnum.CubicMeters,
                Position = ParameterPosition.EveryWhere,
                Flow = FlowEnum.Data
            };
            Outputs.Add(mVol);

            mHIni = new Parameter
            {
                Name = "HIni",
                Type = CategoryEnum.Height,
                Unit = UnitEnum.Meters
            };
            // The registration key joins the object type and the parameter name.
            mHIni.RegisterParameterData(Type + mHIni.Name, "Initial level", 0);
            InitialStates.Add(mHIni);

            mHvarIni = new Parameter
            {
                Name = "HvarIni",
                // ReSharper disable once StringLiteralTypo
                Type = CategoryEnum.WaterLevelVariation,
                Unit = UnitEnum.MetersPerHour
            };
            mHvarIni.RegisterParameterData(Type + mHvarIni.Name, "Initial level variation", 0);
            InitialStates.Add(mHvarIni);

            // Level variation is not added to Outputs; it is only exposed through its result.
            mLevelVariation = new Parameter
            {
                // ReSharper disable once StringLiteralTypo
                Name = "Hvariation",
                // ReSharper disable once StringLiteralTypo
                Type = CategoryEnum.WaterLevelVariation,
                Unit = UnitEnum.MetersPerHour
            };

            mMeasuredLevel = new Parameter
            {
                Name = "Measured level",
                Type = CategoryEnum.Height,
                Unit = UnitEnum.Meters
            };

            mMeasuredVolume = new Parameter
            {
                Name = "Measured volume (from M.L.)",
                Type = CategoryEnum.Volume,
                Unit = UnitEnum.CubicMeters
            };

            mAdjustedInflow = new Parameter
            {
                Name = "Adjusted inflow (from M.L.)",
                Type = CategoryEnum.Flow,
                Unit = UnitEnum.CubicMetersPerSecond
            };

            // Read removes indices 7 down to 4, which are the last four results added below when
            // the list starts empty, so the order of these Add calls matters.
            mLevelResult = new Result(mH)
            {
                CannotAverage = true,
                InitializationParameter = mHIni
            };
            Results.Add(mLevelResult);
            Results.Add(new Result(mVol)
            {
                CannotAverage = true
            });
            Results.Add(new Result(mQin));
            Results.Add(new Result(mQout));

            mLevelVariationResult = new Result(mLevelVariation)
            {
                InitializationParameter = mHvarIni
            };
            Results.Add(mLevelVariationResult);
            // The measured level shares HIni as its initialization parameter with the simulated
            // level.
            mMeasuredLevelResult = new Result(mMeasuredLevel)
            {
                CannotAverage = true,
                InitializationParameter = mHIni
            };
            Results.Add(mMeasuredLevelResult);
            mMeasuredVolumeResult = new Result(mMeasuredVolume)
            {
                CannotAverage = true
            };
            Results.Add(mMeasuredVolumeResult);
            mAdjustedInflowResult = new Result(mAdjustedInflow);
            Results.Add(mAdjustedInflowResult);
        }

        internal override void CheckModelValidity()
        {
            base.CheckModelValidity();
            // Warns when HIni lies outside the table's level range, for example 455 m against
            // points spanning 400 to 450 m; the check is skipped when the table has no points.
            if (IsActive & mHV.Points.Any() && (mHIni.Value < mHV.Points[0].X || mHIni.Value > mHV.Points[mHV.Points.Count - 1].X))
            {
                var msg = new ValidMessage
                {
                    Category = ValidMessage.MessageCategoryEnum.Warning,
                    Message = "Hini of reservoir '" + Description + "' is out of range."
                };
                ModelValidity.Messages.Add(msg);
            }
            // Notifies bindings so that the validity messages and their category refresh.
            OnPropertyChanged(() => ModelValidity);
            OnPropertyChanged(() => ModelValidityCategory);
        }

        /// <inheritdoc />
        public override void CheckInputValidity(Dataset dataset, DateTime dateStart, DateTime dateEnd)
        {
            base.CheckInputValidity(dataset, dateStart, dateEnd);
            // The sensor is used only if it exists and its data range covers dateStart; dateEnd is
            // not checked here.
            if (Sensor == null || !(Sensor.FirstDate <= dateStart) || !(Sensor.LastDate >= dateStart))
            {
                mDBIsUsedForIC = false;
                var msg = new ValidMessage
                {
                    Category = ValidMessage.MessageCategoryEnum.Note,
                    Message = "Hini of reservoir '" + Description + "' used as initial height."
                };
                ModelValidity.Messages.Add(msg);
            }
            else
            {
                mDBIsUsedForIC = true;
                var msg = new ValidMessage
                {
                    Category = ValidMessage.MessageCategoryEnum.Note,
                    Message = "Initial height of reservoir '" + Description + "' taken from database."
                };
                ModelValidity.Messages.Add(msg);

                // The starting level is the sensor series interpolated at the start date and
                // converted, then checked against the table range like HIni.
                mHFromDB = Sensor.InterpolateAndConvert(dateStart);
                if (mHV.Points.Any() && (mHFromDB < mHV.Points[0].X || mHFromDB > mHV.Points[mHV.Points.Count - 1].X))
                {
                    var msg2 = new ValidMessage
                    {
                        Category = ValidMessage.MessageCategoryEnum.Warning,
                        Message = "Hini of reservoir '" + Description + "' is out of range."
                    };
                    ModelValidity.Messages.Add(msg2);
                }
            }
        }

        internal override void PrepareComputation(double dt, double dtSave, int dtCount)
        {
            base.PrepareComputation(dt, dtSave, dtCount);
            // The sensor level wins over HIni whenever CheckInputValidity found coverage.
            mLevel = mDBIsUsedForIC ? mHFromDB : mHIni.Value;
            if (mDBIsUsedForIC)
            {
                mMeasuredLevel.Value = mLevel;
                // Seeds the measured volume so that the first AdvanceTime difference starts from
                // the initial state rather than from zero.
                mMeasuredVolume.Value = mHV.Interpolate(mLevel);
            }
            else
            {
                // Without sensor coverage the measured series stay empty, and
                // SetInitialConditionsFromResults relies on that to fall back to the simulated
                // level.
                mMeasuredLevelResult.Clear();
                mMeasuredVolumeResult.Clear();
                mAdjustedInflowResult.Clear();
            }
            mLevelVariation.Value = mHvarIni.Value;
            mH.Value = mLevel;
            mVol.Value = mHV.Interpolate(mLevel);
            // The adjusted inflow starts equal to the simulated inflow until sensor data replaces
            // it.
            mAdjustedInflow.Value = mQin.Value;

            // stats
            mReservoirCapacity = mHV.Points[mHV.Points.Count - 1].Y;
            // Minimum and maximum both start at the initial volume.
            mVolumeMin = mVol.Value;
            mVolumeMax = mVolumeMin;
        }

        internal override void AdvanceTime()
        {
            var qIn = mQin.Value;
            var qOut = mQout.Value;

            var vol = mVol.Value;
            // Explicit mass balance: with a volume of 1,000,000 m³, Dt = 3600 s, QIn = 20 and QOut
            // = 5 m³/s, the volume becomes 1,054,000 m³.
            vol += Dt * (qIn - qOut);
            mVol.Value = vol;

            // The level change is computed as (Hnew - Hold) * 3600 / Dt in meters per hour, split
            // around the level update. For example, a rise from 420.00 to 420.05 m with Dt = 600 s
            // gives 0.3 m/h.
            mLevelVariation.Value = -mH.Value * 3600 / Dt;
            mH.Value = mHV.InverseInterpolate(vol);
            mLevelVariation.Value += mH.Value * 3600 / Dt;

            // stats
            if (mVolumeMin > vol) mVolumeMin = vol;
            if (mVolumeMax < vol) mVolumeMax = vol;

            // SensorValue is read only after the base call, which runs after the simulated update.
            base.AdvanceTime();
            if (mDBIsUsedForIC)
            {
                mMeasuredLevel.Value = SensorValue;
                mMeasuredVolTMinusDt = mMeasuredVolume.Value;
                mMeasuredVolume.Value = mHV.Interpolate(SensorValue);
                // Inflow implied by the measured level: the change in measured volume per second
                // plus the outflow. For example, a rise from 1,000,000 to 1,018,000 m³ over 3600 s
                // with QOut = 5 gives 10 m³/s.
                mAdjustedInflow.Value = (mMeasuredVolume.Value - mMeasuredVolTMinusDt) / Dt + qOut;
            }
        }
        internal override void SetInitialConditionsFromResults(double index)
        {
            // Prefers the measured level whenever that result holds any values (Counter > 0), and
            // otherwise uses the simulated level.
            mHIni.Value = LinearInterpolatationFromResult((mMeasuredLevelResult.Counter > 0 ? mMeasuredLevelResult : mLevelResult), index);
            mHvarIni.Value = LinearInterpolatationFromResult(mLevelVariationResult, index);
        }

        internal override void CheckResultValidity()
        {
            base.CheckResultValidity();
            // Warns about negative volumes, which arise when the outflow drains more water than is
            // stored.
            if (mVolumeMin < 0)
            {
                var msg = new ValidMessage
                {
                    Category = ValidMessage.MessageCategoryEnum.Warning,
                    Message = "Volume of reservoir '" + Description + "' contains negative values."
                };
                ResultValidity.Messages.Add(msg);
            }
            // Warns when the simulated volume ever goes past the table's largest volume.
            if (mVolumeMax > mReservoirCapacity)
            {
                var msg = new ValidMessage
                {
                    Category = ValidMessage.MessageCategoryEnum.Warning,
                    Message = "Volume of reservoir '" + Description + "' exceeds its capacity."
                };
                ResultValidity.Messages.Add(msg);
            }
            OnPropertyChanged(() => ResultValidity);
            OnPropertyChanged(() => ResultValidityCategory);
        }

        [Obsolete("Write(StreamWriter sw) is obsolete, please use Write(XmlWriter xmlWriter) instead.")]
        internal override void Write(StreamWriter sw)
        {
            var sensorName = SensorName;
            // Replaces the last " * " in the sensor name with "|", so "Station * Level" is written
            // as "Station|Level". A match at position 0 is left unchanged.
            var index = sensorName == null ? -1 : sensorName.LastIndexOf(" * ", StringComparison.Ordinal);
            if (index > 0)
            {
                sensorName = sensorName.Remove(index, " * ".Length).Insert(index, "|");
            }
            // Type tag and format version, followed by the table, the sensor name and the base
            // data; Read expects this order.
            sw.WriteLine("Reservoir");
            sw.WriteLine("4.001");
            mHV.Write(sw);
            sw.WriteLine(sensorName);
            base.Write(sw);
        }

        [Obsolete("Read(StreamReader sr) is obsolete, please use Read(XmlReader xmlReader) instead.", false)]
        internal override void Read(StreamReader sr)
        {
            // The version is parsed with invariant culture, so "4.001" reads the same under any
            // locale.
            var version = RSApplication.DoubleFromInvariantString(sr.ReadLine());
            // Before 3.007 the layout has no sensor line. The four extra results are removed while
            // base.Read runs and are re-added afterwards in the constructor's order.
            if (version < 3.007)
            {
                Results.RemoveAt(7);
                Results.RemoveAt(6);
                Results.RemoveAt(5);
                Results.RemoveAt(4);
                mHV.Read(sr);
                base.Read(sr);
                // ReSharper disable StringLiteralTypo
                Results.Add(new Result(new Parameter
                {
                    Name = "Hvariation",
                    Type = CategoryEnum.WaterLevelVariation,
                    Unit = UnitEnum.MetersPerHour
                }));
                Results.Add(new Result(new Parameter
                {
                    Name = "Measured level",
                    Type = CategoryEnum.Height,
                    Unit = UnitEnum.Meters
                }));
                Results.Add(new Result(new Parameter
                {
                    Name = "Measured volume (from M.L.)",
                    Type = CategoryEnum.Volume,
                    Unit = UnitEnum.CubicMeters
                }));
                Results.Add(new Result(new Parameter
                {
                    Name = "Adjusted inflow (from M.L.)",
                    Type = CategoryEnum.Flow,
                    Unit = UnitEnum.CubicMetersPerSecond
                }));
                // ReSharper restore StringLiteralTypo
            }
            else
            {
                mHV.Read(sr);
                if (version < 4)
                {
                    // Layouts from 3.007 up to 4 carry an extra line after the table, which is
                    // read and discarded here.
                    sr.ReadLine();
                    Results.RemoveAt(7);
                    Results.RemoveAt(6);
                    Results.RemoveAt(5);
                    Results.RemoveAt(4);
                }
                var sensor = sr.ReadLine();
                if (sensor != null)
                {
                    // Reverses the conversion done in Write, turning the last "|" back into " * ".
                    var index = sensor.LastIndexOf("|", StringComparison.Ordinal);
                    if (index > 0)
                    {
                        sensor = sensor.Remove(index, 1).Insert(index, " * ");
                    }
                }
                SensorName = sensor;
                base.Read(sr);
                // Mirrors the earlier branch, restoring the four results removed before base.Read.
                if (version < 4)
                {
                    // ReSharper disable StringLiteralTypo
                    Results.Add(new Result(new Parameter
                    {
                        Name = "Hvariation",
                        Type = CategoryEnum.WaterLevelVariation,
                        Unit = UnitEnum.MetersPerHour
                    }));
                    Results.Add(new Result(new Parameter
                    {
                        Name = "Measured level",
                        Type = CategoryEnum.Height,
                        Unit = UnitEnum.Meters
                    }));
                    Results.Add(new Result(new Parameter
                    {
                        Name = "Measured volume (from M.L.)",
                        Type = CategoryEnum.Volume,
                        Unit = UnitEnum.CubicMeters
                    }));
                    Results.Add(new Result(new Parameter
                    {
                        Name = "Adjusted inflow (from M.L.)",
                        Type = CategoryEnum.Flow,
                        Unit = UnitEnum.CubicMetersPerSecond
                    }));
                    // ReSharper restore StringLiteralTypo
                }
            }
        }

    }

    #endregion

}
