using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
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
        private static readonly DateTime Day = new DateTime(2020, 1, 2);

        private readonly SeriesReference series;
        private readonly ForecastAnalysisModel model;

        public ForecastSimulationTests()
        {
            HydroObject outlet = new RSTestModel().Add(ObjectsType.Junction, "Outlet");
            series = new SeriesReference(outlet, outlet.Results.First().Parameter) { Threshold = 10 };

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

        private void Set(string property, object value) =>
            typeof(ForecastAnalysisModel).GetField($"<{property}>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(model, value);

        /// <summary>
        /// A dataset holding the series hourly from start over the given hours: 1, and the peak at its date.
        /// </summary>
        private Dataset Series(DateTime start, int hours, float peak, DateTime peakDate)
        {
            var dataset = new Dataset { Name = "Series" };
            var sensor = dataset.Stations.FindOrCreate(series.ObjectName + "|" + series.HydroObject.Type)
                                .Sensors.FindOrCreate(series.Parameter.Name, series.Parameter.Type, series.Parameter.Unit);
            for (int h = 0; h <= hours; h++)
            {
                DateTime date = start.AddHours(h);
                sensor.Points.Add(date, date == peakDate ? peak : 1);
            }
            return dataset;
        }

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
            AddForecast(Day, Day.AddHours(6));                                  // peak with the control's: hit
            AddForecast(Day.AddHours(3), DateTime.MinValue);                    // no peak, the control's inside: miss
            AddForecast(Day.AddDays(1), Day.AddDays(1).AddHours(18));           // peak, none in the control: false alarm

            model.StartForecastAnalysis();

            Assert.Equal(new[] { E.TruePositive, E.FalseNegative, E.FalsePositive }, Evaluation.ForecastResults.Select(r => r.Evaluation));
            Assert.Equal(new Comparator().Indicators.Count, Evaluation.ForecastResults[0].IndicatorResults.Count);

            // Days 2 to 4 January; each forecast scores the calendar days it covers.
            Assert.Equal(new[] { Day, Day.AddDays(1), Day.AddDays(2) }, Evaluation.DayResults.Select(d => d.DayDate));
            Assert.Equal(new[] { (1, 1, 0, 0), (0, 0, 1, 2), (0, 0, 0, 1) },
                         Evaluation.DayResults.Select(d => (d.TruePositive, d.FalseNegative, d.FalsePositive, d.TrueNegative)));

            // Lead times 0-12 h and 12-24 h.
            Assert.Equal(new[] { (1, 1, 0, 1), (0, 0, 1, 2) },
                         Evaluation.PeriodResults.Select(p => (p.TruePositive, p.FalseNegative, p.FalsePositive, p.TrueNegative)));
            Assert.False(model.IsComputingForecastAnalysis);
        }

        [Theory]
        [InlineData(3, E.TruePositive, 0)]  // a peak 2 h late inside a ±3 h frame is a hit
        [InlineData(1, E.Lag, 1)]           // outside a ±1 h frame it is a miss and a false alarm: a lag (a period counts it as a hit too)
        public void MovingFrameForgivesALateForecastInsideTheFrame(int frameHours, E expected, int periodLags)
        {
            AddForecast(Day, Day.AddHours(8));
            model.EvaluationMethod = ForecastAnalysisModel.MethodEnum.MobileFrame;
            model.TimeFrame = frameHours * 3600;

            model.StartForecastAnalysis();

            Assert.Equal(expected, Evaluation.ForecastResults.Single().Evaluation);
            Assert.Equal(periodLags, Evaluation.PeriodResults[0].Lag);
            Assert.Equal(1, Evaluation.PeriodResults[0].TruePositive);
        }

        [Fact]
        public void FailedForecastsAreNotAnalysed()
        {
            Forecast failed = AddForecast(Day, Day.AddHours(6));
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
            typeof(Project).GetProperty("DataSourcesString").SetValue(project, new List<string>());
            model.RSModel = RSTestModel.RSModelWith(project);
            model.RSModel.DatabaseService = new DatabaseService();
            Set("SelectedSeriesReferences", new ObservableCollection<SeriesReference>());
            Set("ControlICFiles", new ObservableCollection<InitialConditionsFile>());
            var outflow = new SeriesReference(basin.Reach, basin.Reach.Results.First(r => r.Parameter.Name == "QDown").Parameter) { Threshold = 0.1 };
            model.SelectedSeriesSelection = new SeriesSelection("Outlet") { outflow };
            model.MeasureDatasetFilePath = RSTestModel.Data("Basin.dsx");
            model.ControlDateStart = RSTestModel.Start;
            model.ControlDateEnd = RSTestModel.Start.AddDays(2);

            model.StartControlSimulation();
            model.Forecasts.Add(new Forecast { DateStart = RSTestModel.Start, DateEnd = RSTestModel.Start.AddDays(1), ForecastSimulationDataset = model.ControlSimSummary.Clone(RSTestModel.Start, RSTestModel.Start.AddDays(1)) });
            model.StartForecastAnalysis();

            Assert.Same(outflow, Evaluation.SeriesReference);
            Assert.Equal(E.TruePositive, Evaluation.ForecastResults.Single().Evaluation);
        }

        [Fact]
        public void ExportedICFileNamesGiveTheForecastStartBack()
        {
            var start = new DateTime(2020, 3, 15, 6, 0, 0);

            Assert.Equal(start, ForecastAnalysisModel.GetDateFromFilePath(@"C:\out\" + start.ToString("yyyyMMddHH") + "_RSM_ForecastAnalysis_IC.txt"));
            Assert.Null(ForecastAnalysisModel.GetDateFromFilePath(@"C:\out\2020031506.txt"));
        }

        [Fact]
        public void PeriodStartPastTheEndPushesTheEndAndHoursAreCapped()
        {
            var period = new ForecastPeriodResult(0, 6) { StartHours = 10 };
            Assert.Equal((10, 11), (period.StartHours, period.EndHours));

            period.EndHours = 5000;
            Assert.Equal(24 * 31 * 3, period.EndHours);
        }
    }
}
