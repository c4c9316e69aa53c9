/*
 * Tests how ForecastAnalysisModel scores forecasts against a control run: hits, misses, false
 * alarms, correct negatives and lags per forecast, per calendar day and per lead-time period. Both
 * the whole-period and the moving-frame methods are covered, as are scores against a comparator's
 * measure, failed forecasts, removal of initial-condition files, start dates read from file names,
 * loading a configuration and period bounds. The constructor builds the model without running its
 * constructor and fills by reflection the collections the analysis reads. Each test then adds
 * forecasts with AddForecast, hourly series of 1 with an optional peak of 15, and calls
 * StartForecastAnalysis. The control peaks at 20 at Day 06:00, above the series' threshold of 10.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using RSMinerve.DB;
using RSMinerve.Modules.Plugin.ForecastSimulation.Models;
using RSMinerve.RS;
using RSMinerve.RS.HydroObjects;
using RSMinerve.RS.HydroObjects.Base;
using Xunit;
using E = RSMinerve.Modules.Plugin.ForecastSimulation.Models.ForecastEvaluationEnum;

namespace RSMinerve.Tests
{
    /// <summary>
    /// The forecast analysis (StartForecastAnalysis) on a control series and forecast series made
    /// here, hourly, threshold 10. The model's constructor binds its collections through WPF, so the
    /// model is made without it and given the collections the analysis reads.
    /// </summary>
    [Collection("RS")]
    public class ForecastSimulationTests
    {
        /// <summary>
        /// Midnight of the day all forecasts and peaks are placed around; the control series starts
        /// a day earlier.
        /// </summary>
        private static readonly DateTime Day = new DateTime(2020, 1, 2);

        private readonly SeriesReference series;
        private readonly ForecastAnalysisModel model;

        /// <summary>
        /// xUnit makes a new instance for each test, so each test starts with no forecasts, one
        /// series evaluation and the two lead-time periods 0–12 h and 12–24 h.
        /// </summary>
        public ForecastSimulationTests()
        {
            HydroObject outlet = new RSTestModel().Add(ObjectsType.Junction, "Outlet");
            series = new SeriesReference(outlet, outlet.Results.First().Parameter) { Threshold = 10 };

            // GetUninitializedObject runs no constructor and no field initialiser, so every field
            // stays at its default until this constructor sets it.
            model = (ForecastAnalysisModel)RuntimeHelpers.GetUninitializedObject(typeof(ForecastAnalysisModel));
            Set("Forecasts", new ObservableCollection<Forecast>());
            Set("SeriesEvaluations", new ObservableCollection<ForecastSeriesEvaluation> { new ForecastSeriesEvaluation(series) });
            Set("AnalysisPeriods", new ObservableCollection<ForecastPeriodResult> { new ForecastPeriodResult(0, 12), new ForecastPeriodResult(12, 24) });
            Set("ComparatorOverview", new List<ForecastComparatorEvaluation>());
            // The moving frame steps by the recording time step of the active project's solver.
            model.RSModel = RSTestModel.RSModelWith(RSTestModel.ProjectWithout(new Model(), new Solver { DtSave = 3600 }));

            // The control: 1 from 1 to 5 January, 20 on 2 January at 06:00.
            model.ControlSimSummary = Series(Day.AddDays(-1), 96, 20, Day.AddHours(6));
        }

        /// <summary>
        /// Writes the backing field named after the given auto-property, reaching it by reflection
        /// instead of through the property.
        /// </summary>
        private void Set(string property, object value) =>
            typeof(ForecastAnalysisModel).GetField($"<{property}>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(model, value);

        /// <summary>
        /// A dataset holding the series hourly from start over the given hours: 1, and the peak at its date.
        /// </summary>
        private Dataset Series(DateTime start, int hours, float peak, DateTime peakDate) =>
            AddSeries(new Dataset { Name = "Series" }, series, start, hours, peak, peakDate);

        /// <summary>
        /// Files the values under the station "ObjectName|Type" and the sensor named after the
        /// parameter, creating either if missing. The loop includes both ends, so 96 hours give 97
        /// points, from Day minus one to Day plus three at midnight. A peakDate of
        /// DateTime.MinValue matches no point and leaves the series flat at 1.
        /// </summary>
        private static Dataset AddSeries(Dataset dataset, SeriesReference series, DateTime start, int hours, float peak, DateTime peakDate)
        {
            var sensor = dataset.Stations.FindOrCreate(series.ObjectName + "|" + series.HydroObject.Type)
                                .Sensors.FindOrCreate(series.Parameter.Name, series.Parameter.Type, series.Parameter.Unit);
            for (int h = 0; h <= hours; h++)
            {
                DateTime date = start.AddHours(h);
                sensor.Points.Add(date, date == peakDate ? peak : 1);
            }
            return dataset;
        }

        /// <summary>
        /// Each forecast spans 24 h and simulates 25 hourly points, peaking at 15, above the
        /// threshold, only at peakDate.
        /// </summary>
        private Forecast AddForecast(DateTime start, DateTime peakDate)
        {
            var forecast = new Forecast { DateStart = start, DateEnd = start.AddHours(24), ForecastSimulationDataset = Series(start, 24, 15, peakDate) };
            model.Forecasts.Add(forecast);
            return forecast;
        }

        private ForecastSeriesEvaluation Evaluation => model.SeriesEvaluations.Single();

        [Fact]
        public void WholePeriodScoresHitsMissesAndFalseAlarmsPerForecastDayAndPeriod()
        {
            // The three forecasts cover Day 00:00 to the next midnight, Day 03:00 to 03:00 the
            // next day, and the next day's midnight to the one after. Only the control's Day 06:00
            // peak and the third forecast's 18:00 peak exceed 10.
            AddForecast(Day, Day.AddHours(6));                                  // peak with the control's: hit
            AddForecast(Day.AddHours(3), DateTime.MinValue);                    // no peak, the control's inside: miss
            AddForecast(Day.AddDays(1), Day.AddDays(1).AddHours(18));           // peak, none in the control: false alarm

            model.StartForecastAnalysis();

            Assert.Equal(new[] { E.TruePositive, E.FalseNegative, E.FalsePositive }, Evaluation.ForecastResults.Select(r => r.Evaluation));
            Assert.Equal(new Comparator().Indicators.Count, Evaluation.ForecastResults[0].IndicatorResults.Count);

            // Days 2 to 4 January; each forecast scores the calendar days it covers.
            Assert.Equal(new[] { Day, Day.AddDays(1), Day.AddDays(2) }, Evaluation.DayResults.Select(d => d.DayDate));
            // Traced per day: on Day, the hit and the miss. On the next day, the third forecast's
            // false alarm plus two correct negatives from the first two forecasts; the first one
            // counts there because its series ends at that midnight. The last day holds only the
            // third forecast's end point, a correct negative.
            Assert.Equal(new[] { (1, 1, 0, 0), (0, 0, 1, 2), (0, 0, 0, 1) },
                         Evaluation.DayResults.Select(d => (d.TruePositive, d.FalseNegative, d.FalsePositive, d.TrueNegative)));

            // Lead times 0-12 h and 12-24 h.
            Assert.Equal(new[] { (1, 1, 0, 1), (0, 0, 1, 2) },
                         Evaluation.PeriodResults.Select(p => (p.TruePositive, p.FalseNegative, p.FalsePositive, p.TrueNegative)));
            // The computing flag must be back to false once the run returns.
            Assert.False(model.IsComputingForecastAnalysis);
        }

        [Theory]
        [InlineData(3, E.TruePositive, 0)]  // a peak 2 h late inside a ±3 h frame is a hit
        [InlineData(1, E.Lag, 1)]           // outside a ±1 h frame it is a miss and a false alarm: a lag (a period counts it as a hit too)
        public void MovingFrameForgivesALateForecastInsideTheFrame(int frameHours, E expected, int periodLags)
        {
            // The forecast peaks at 08:00, 2 h after the control's 06:00 peak; TimeFrame is in
            // seconds, 3600 per hour of the frame.
            AddForecast(Day, Day.AddHours(8));
            model.EvaluationMethod = ForecastAnalysisModel.MethodEnum.MobileFrame;
            model.TimeFrame = frameHours * 3600;

            model.StartForecastAnalysis();

            Assert.Equal(expected, Evaluation.ForecastResults.Single().Evaluation);
            Assert.Equal(periodLags, Evaluation.PeriodResults[0].Lag);
            Assert.Equal(1, Evaluation.PeriodResults[0].TruePositive);
        }

        [Fact]
        public void AForecastStartingNextDayLessThan24HoursLaterScoresItsOwnCalendarDays()
        {
            AddForecast(Day.AddHours(12), DateTime.MinValue);                   // 2 Jan 12:00 to 3 Jan 12:00
            AddForecast(Day.AddDays(1).AddHours(6), DateTime.MinValue);         // 3 Jan 06:00 to 4 Jan 06:00

            // Counted per day, the first forecast covers Day and the next day, and the second
            // covers the next day and the one after, which gives 1, 2, 1.
            model.StartForecastAnalysis();

            Assert.Equal(new[] { 1, 2, 1 }, Evaluation.DayResults.Select(d => d.TruePositive + d.TrueNegative + d.FalsePositive + d.FalseNegative + d.Lag));
        }

        [Fact]
        public void MovingFramePeriodsScoreEachForecastOnItsOwn()
        {
            AddForecast(Day, Day.AddHours(6));                                  // peak with the control's: hit
            AddForecast(Day.AddDays(1), DateTime.MinValue);                     // no peak in either: correct negative
            model.EvaluationMethod = ForecastAnalysisModel.MethodEnum.MobileFrame;
            model.TimeFrame = 3600;

            model.StartForecastAnalysis();

            // In the 0–12 h period, the first forecast is a hit and the second, from the next
            // midnight, a correct negative, each scored against its own window.
            Assert.Equal((1, 1), (Evaluation.PeriodResults[0].TruePositive, Evaluation.PeriodResults[0].TrueNegative));
        }

        /// <summary>
        /// A comparator whose measure peaks (20) on 2 January at 06:00 while its control stays at 1, and
        /// a forecast from 2 January 00:00 whose simulation of the comparator peaks (15) at that hour.
        /// </summary>
        private (ForecastComparatorEvaluation, Forecast) AddComparatorAndForecast()
        {
            // A second series evaluation is added, so Evaluation's Single() cannot be used after
            // this helper runs.
            var comparator = (Comparator)new RSTestModel().Add(ObjectsType.Comparator, "Gauge");
            var reference = new SeriesReference(comparator, comparator.Simulation.Parameter) { Threshold = 10 };
            model.SeriesEvaluations.Add(new ForecastSeriesEvaluation(reference));
            var compEvaluation = new ForecastComparatorEvaluation(reference) { Reference = reference };
            // Control and measure get the same 97 hourly points as the main control series; only
            // the measure peaks, at 20, at Day 06:00.
            for (int h = 0; h <= 96; h++)
            {
                DateTime date = Day.AddDays(-1).AddHours(h);
                compEvaluation.QControl.Add(date, 1);
                compEvaluation.QMeasure.Add(date, date == Day.AddHours(6) ? 20 : 1);
            }
            model.ComparatorOverview.Add(compEvaluation);

            // The control dataset gets the comparator's series flat at 1, and the forecast's
            // dataset gets it with a peak of 15 at 06:00, beside the outlet series that
            // AddForecast already put there.
            AddSeries(model.ControlSimSummary, reference, Day.AddDays(-1), 96, 1, DateTime.MinValue);
            var forecast = AddForecast(Day, Day.AddHours(6));
            AddSeries(forecast.ForecastSimulationDataset, reference, Day, 24, 15, Day.AddHours(6));
            return (compEvaluation, forecast);
        }

        [Fact]
        public void MovingFrameScoresTheForecastAgainstTheComparatorsMeasure()
        {
            var (compEvaluation, _) = AddComparatorAndForecast();
            model.EvaluationMethod = ForecastAnalysisModel.MethodEnum.MobileFrame;
            model.TimeFrame = 3600;

            model.StartForecastAnalysis();

            // The forecast catches the measured peak, the control misses it.
            Assert.Equal(E.TruePositive, compEvaluation.ForecastResultsFvsM.Single().Evaluation);
            Assert.Equal((1, 0), (compEvaluation.DayResultsFvsM[0].TruePositive, compEvaluation.DayResultsFvsM[0].FalseNegative));
            Assert.Equal((1, 0), (compEvaluation.PeriodResultsFvsM[0].TruePositive, compEvaluation.PeriodResultsFvsM[0].FalseNegative));
            Assert.Equal(1, compEvaluation.DayResultsCvsM[0].FalseNegative);
        }

        [Fact]
        public void AForecastWithoutSimulationFailsItsAnalysisWithComparators()
        {
            var (_, forecast) = AddComparatorAndForecast();
            // Without a simulation dataset the forecast is marked as failed, and the computing
            // flag is still cleared.
            forecast.ForecastSimulationDataset = null;

            model.StartForecastAnalysis();

            Assert.True(forecast.AnalysisFailed);
            Assert.False(model.IsComputingForecastAnalysis);
        }

        [Fact]
        public void FailedForecastsAreNotAnalysed()
        {
            Forecast failed = AddForecast(Day, Day.AddHours(6));
            // A failed control run marks the forecast as failed, and it adds nothing to any day or
            // period count.
            failed.ControlFailed = true;

            model.StartForecastAnalysis();

            Assert.True(failed.AnalysisFailed);
            Assert.All(Evaluation.DayResults, d => Assert.Equal(0, d.TruePositive + d.TrueNegative + d.FalsePositive + d.FalseNegative + d.Lag));
            Assert.Equal(0, Evaluation.PeriodResults.Sum(p => p.TruePositive + p.TrueNegative));
        }

        [Fact]
        public void AfterAControlRunTheAnalysisEvaluatesTheSelectionsSeries()
        {
            // The basin's outflow is selected, the control runs on the basin's measures, and a forecast equal to the
            // control over the first day is analysed.
            RSTestModel basin = RSTestModel.Basin();
            Project project = RSTestModel.ProjectWithout(basin.Model, basin.Solver);
            // The project is given an empty list of data sources and the model a database service
            // before the control run, which needs them.
            typeof(Project).GetProperty("DataSourcesString").SetValue(project, new List<string>());
            model.RSModel = RSTestModel.RSModelWith(project);
            model.RSModel.DatabaseService = new DatabaseService();
            Set("SelectedSeriesReferences", new ObservableCollection<SeriesReference>());
            Set("ControlICFiles", new ObservableCollection<InitialConditionsFile>());
            // The basin reach's QDown with a threshold of 0.1; the checks show that the analysis
            // uses this selected series instead of the one set in the constructor.
            var outflow = new SeriesReference(basin.Reach, basin.Reach.Results.First(r => r.Parameter.Name == "QDown").Parameter) { Threshold = 0.1 };
            model.SelectedSeriesSelection = new SeriesSelection("Outlet") { outflow };
            model.MeasureDatasetFilePath = RSTestModel.Data("Basin.dsx");
            model.ControlDateStart = RSTestModel.Start;
            model.ControlDateEnd = RSTestModel.Start.AddDays(2);

            model.StartControlSimulation();
            // The forecast is the control's own first day cloned, so it matches the control and
            // scores a hit.
            model.Forecasts.Add(new Forecast { DateStart = RSTestModel.Start, DateEnd = RSTestModel.Start.AddDays(1), ForecastSimulationDataset = model.ControlSimSummary.Clone(RSTestModel.Start, RSTestModel.Start.AddDays(1)) });
            model.StartForecastAnalysis();

            Assert.Same(outflow, Evaluation.SeriesReference);
            Assert.Equal(E.TruePositive, Evaluation.ForecastResults.Single().Evaluation);
        }

        [Fact]
        public void RemovingAForecastOrClearingTheControlDeletesOnlyTemporaryICFiles()
        {
            Set("ControlICFiles", new ObservableCollection<InitialConditionsFile>());
            string directory = Directory.CreateTempSubdirectory().FullName;
            // Writes a file named after the start hour, such as 2020010200_IC.txt for Day, inside
            // the new directory.
            string ownIC(DateTime start)
            {
                string path = Path.Combine(directory, start.ToString("yyyyMMddHH") + "_IC.txt");
                File.WriteAllText(path, "IC");
                return path;
            }
            Forecast removed = AddForecast(Day, DateTime.MinValue);
            removed.ForecastICFilePath = ownIC(Day);
            Forecast own = AddForecast(Day.AddDays(1), DateTime.MinValue);
            own.ForecastICFilePath = ownIC(Day.AddDays(1));
            Forecast computed = AddForecast(Day.AddDays(2), DateTime.MinValue);
            // Only this forecast's file comes from Path.GetTempFileName.
            computed.ForecastICFilePath = Path.GetTempFileName();
            string ownPath = own.ForecastICFilePath, computedPath = computed.ForecastICFilePath;

            // The removal must succeed; afterwards the removed forecast's file still exists.
            Assert.True(model.RemoveForecast(removed));
            model.ClearControlSimulation();

            Assert.True(File.Exists(removed.ForecastICFilePath));
            Assert.True(File.Exists(ownPath));
            // Of the three files, only the one made by GetTempFileName is gone after the removal
            // and the clearing.
            Assert.False(File.Exists(computedPath));
            Directory.Delete(directory, true);
        }

        [Fact]
        public void ExportedICFileNamesGiveTheForecastStartBack()
        {
            var start = new DateTime(2020, 3, 15, 6, 0, 0);

            // The yyyyMMddHH prefix of a name ending in _RSM_ForecastAnalysis_IC.txt is read back
            // as the start hour; a name of the digits alone gives null.
            Assert.Equal(start, ForecastAnalysisModel.GetDateFromFilePath(@"C:\out\" + start.ToString("yyyyMMddHH") + "_RSM_ForecastAnalysis_IC.txt"));
            Assert.Null(ForecastAnalysisModel.GetDateFromFilePath(@"C:\out\2020031506.txt"));
        }

        [Fact]
        public void LoadingAConfigurationReplacesTheAnalysisPeriods()
        {
            model.LoadConfiguration(new ForecastConfiguration
            {
                Name = "config",
                XmlContent = "<Configuration><Name>config</Name><AnalysisPeriods><Period><Start>0</Start><End>6</End></Period></AnalysisPeriods></Configuration>"
            });

            // The configuration's single period, 0–6 h, replaces both periods set in the
            // constructor.
            Assert.Equal((0, 6), (model.AnalysisPeriods.Single().StartHours, model.AnalysisPeriods.Single().EndHours));
        }

        [Fact]
        public void PeriodStartPastTheEndPushesTheEndAndHoursAreCapped()
        {
            // A start of 10 past the end of 6 moves the end to one hour after the start, 11.
            var period = new ForecastPeriodResult(0, 6) { StartHours = 10 };
            Assert.Equal((10, 11), (period.StartHours, period.EndHours));

            period.EndHours = 5000;
            // The end hour is capped at 24 × 31 × 3 = 2232 hours.
            Assert.Equal(24 * 31 * 3, period.EndHours);
        }
    }
}
