/*
 * Runs the Solver on the RSTestModel basin and variants of it and checks results against figures
 * worked out by hand: routing and a water balance, recording steps, progress and stopping, step
 * validation, hot start from saved states, validity messages, the snow reset and the data links a
 * station makes. Each test builds a fresh basin, sometimes adds objects or links, calls Solve,
 * then reads each object's series through RSTestModel.ResultOf, one value per saved time. The snow
 * test changes static Settings and sets ResetHsnow back in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RSMinerve.RS;
using RSMinerve.RS.HydroObjects;
using RSMinerve.RS.HydroObjects.Base;
using Xunit;

namespace RSMinerve.Tests
{
    /// <summary>
    /// The Solver running models built from the factory, with a V-Station reading Data/Basin.dsx
    /// (6 h of 5 mm/h from 06:00, 10 °C, ETP 2.4 mm/d) through the database service.
    /// </summary>
    [Collection("RS")]
    public class RSSolverTests
    {
        [Fact]
        public void SimulationRoutesTheRainAndConservesWater()
        {
            var m = RSTestModel.Basin();

            m.Solver.Solve(m.Model);

            // The run ends two days after the start; recorded hourly that is 48 steps plus the
            // starting record, 49 in all.
            Assert.Equal(49, m.Solver.SavedTimes.Count);
            float[] p = RSTestModel.ResultOf(m.Station, "P");
            float[] etr = RSTestModel.ResultOf(m.GR3, "ETR");
            float[] q = RSTestModel.ResultOf(m.GR3, "Q");
            float[] h = RSTestModel.ResultOf(m.GR3, "H");
            float[] excess = RSTestModel.ResultOf(m.GR3, "iNet");
            float[] reach = RSTestModel.ResultOf(m.Reach, "QDown");
            // Index of the first record with rain; rain starts at 06:00, so it falls between 1 and
            // 10.
            int rainStart = Array.FindIndex(p, v => v > 0);
            Assert.InRange(rainStart, 1, 10);

            // No flow before the rain; the junction passes the basin's flow and the reach delays it by 2 h.
            Assert.All(q.Take(rainStart + 1), v => Assert.Equal(0f, v));
            Assert.True(reach.Max() > 0);
            // The junction's QDown must equal the GR3's Q record for record.
            Assert.Equal(RSTestModel.ResultOf(m.Junction, "QDown"), q);
            // With hourly records a 2 h delay is two indices: reach[i] = q[i-2] from i = 2.
            for (int i = 2; i < q.Length; i++) Assert.Equal(q[i - 2], reach[i]);
            // The flow peaks at or after the start of the rain.
            Assert.True(q.ToList().IndexOf(q.Max()) >= rainStart);

            // GR3's balance over the run: rain = evapotranspiration + excess rain + runoff depth + storage change.
            double area = m.GR3.Parameters.Find("A").Value;
            double inflow = 0, outflow = 0;
            // Each record's rate is held over the hour after it (×3600 s), so the last record,
            // with no step after it, is left out.
            for (int i = 0; i < p.Length - 1; i++)
            {
                // Example: 6 h at 5 mm/h adds up to 0.03 m of rain.
                inflow += p[i] * 3600;
                outflow += (etr[i] + excess[i] + q[i] / area) * 3600;
            }

            // Rain in equals what left plus the change of storage H between the first and last
            // record, to six decimals.
            Assert.Equal(inflow, outflow + h[^1] - h[0], 6);
            Assert.True(inflow > 0.02, $"rain over the basin was {inflow} m, expected 0.03 m");
        }

        [Fact]
        public void SolverRecordsEveryDtSaveReportsProgressAndStops()
        {
            var m = RSTestModel.Basin();
            // Records every two hours: 48 h / 2 h = 24 steps plus the start, 25 records.
            m.Solver.DtSave = 7200;
            var progress = new List<double>();
            var status = new List<string>();
            m.Solver.SolverProgressChanged += (s, e) => progress.Add(e.PercentDone);
            m.Solver.SolverStatusChanged += (s, e) => status.Add(e.Status);

            m.Solver.Solve(m.Model);

            Assert.Equal(25, m.Solver.SavedTimes.Count);
            Assert.Equal(RSTestModel.Start.AddDays(2), m.Solver.SavedTimes.Last());
            Assert.Equal(25, RSTestModel.ResultOf(m.GR3, "Q").Length);
            Assert.Equal(100, progress.Last());
            // Progress must never go backwards.
            Assert.Equal(progress.OrderBy(v => v), progress);
            Assert.Equal("Simulation completed", status.Last());

            // This handler runs alongside the first one and sets the stop flag once half done; the
            // second run should end with about half of the 25 records.
            m.Solver.SolverProgressChanged += (s, e) => m.Solver.StopCompute = e.PercentDone >= 50;
            m.Solver.Solve(m.Model);

            Assert.Equal("Simulation stopped", status.Last());
            // The stop lands near the middle, 12 to 14 records depending on when the flag is read.
            Assert.InRange(m.Solver.SavedTimes.Count, 12, 14);
        }

        [Fact]
        public void SolverRefusesAStepThatDoesNotDivideTheRecordingStep()
        {
            var m = RSTestModel.Basin();
            // 5400 s (1.5 h) is refused by the check whose message is asserted below.
            m.Solver.DtSave = 5400;
            var status = new List<string>();
            m.Solver.SolverStatusChanged += (s, e) => status.Add(e.Status);

            m.Solver.Solve(m.Model);

            // Messages are a level, a tab and the text.
            Assert.Contains("Fatal\tThe recording time step must be a multiple of the time step", m.Solver.GetResultValidity(m.Model));
            Assert.Equal("Model is not valid", status.Last());
            // HasBeenSolved stays false when the model is refused.
            Assert.False(m.Solver.HasBeenSolved);
        }

        [Fact]
        public void HotStartTakesTheStatesAtTheDate()
        {
            var m = RSTestModel.Basin();
            m.Solver.Solve(m.Model);
            float[] h = RSTestModel.ResultOf(m.GR3, "H");
            float[] q = RSTestModel.ResultOf(m.GR3, "Q");
            float[] reach = RSTestModel.ResultOf(m.Reach, "QDown");

            // Between two records the states are interpolated.
            m.Solver.SetInitialConditions(m.Model, RSTestModel.Start.AddHours(14.5));
            Assert.Equal((h[14] + h[15]) / 2, m.GR3.InitialStates.Find("HIni").Value, 6);
            Assert.Equal((reach[14] + reach[15]) / 2, m.Reach.InitialStates.Find("QIni").Value, 6);
            Assert.Equal(RSTestModel.Start.AddHours(14.5), m.Solver.InitializationDate);
            // Three days lies past the two-day run, where no saved states exist, and is refused.
            Assert.Throws<InvalidOperationException>(() => m.Solver.SetInitialConditions(m.Model, RSTestModel.Start.AddDays(3)));

            // A run hot-started at 14:00 goes on as the first run did from there.
            m.Solver.SetInitialConditions(m.Model, RSTestModel.Start.AddHours(14));
            // The start moves to the hot-start date so the new run begins from the states just
            // set.
            m.Solver.DateStart = RSTestModel.Start.AddHours(14);
            m.Solver.Solve(m.Model);
            float[] q2 = RSTestModel.ResultOf(m.GR3, "Q");
            // The new run's first H is the state taken at 14:00, record 14 of the first run.
            Assert.Equal(h[14], RSTestModel.ResultOf(m.GR3, "H")[0], 6);
            // Record k of the second run matches record 14 + k of the first, to five decimals.
            for (int k = 0; k < q2.Length; k++) Assert.Equal(q[14 + k], q2[k], 5);
        }

        [Fact]
        public void ValidityReportsUnconnectedInputsRangesAndFatalParameters()
        {
            var m = RSTestModel.Basin();
            // Added with no link, so its input i stays unconnected.
            var lonely = (GR3)m.Add(ObjectsType.GR3, "Unfed");
            // -1 lies below the range starting at 0 that the message quotes.
            m.Reach.InitialStates.Find("QIni").Value = -1;
            var gr4j = (GR4J)m.Add(ObjectsType.GR4J, "Zero store");
            // A zero X1 is fatal, which sets ModelValidity.IsFatal.
            gr4j.Parameters.Find("X1").Value = 0;

            m.Solver.CheckValidity(m.Model);
            string content = m.Solver.GetModelValidity(m.Model);

            Assert.Contains("Warning\tUnfed (GR3): input i is not connected", content);
            Assert.Matches("Warning\tReach \\(.*\\): QIni = -1 .* is outside the range \\[0, ", content);
            Assert.Contains("Fatal\tZero store (GR4J) should have a positive X1.", content);
            Assert.True(m.Model.ModelValidity.IsFatal);
        }

        [Fact]
        public void SnowResetEmptiesTheSnowPackOnItsDateOnlyWhenSet()
        {
            // Reset on 2 January, which is record 24 of the hourly run.
            Settings.DayReset = 2;
            Settings.MonthReset = 1;
            try
            {
                // The same run with the reset off and on; only the run with it on may empty the
                // pack.
                foreach (bool reset in new[] { false, true })
                {
                    Settings.ResetHsnow = reset;
                    var m = RSTestModel.Basin();
                    // 20 °C colder: the station's rain falls as snow and stays.
                    m.Station.Parameters.Find("Coeff T").Value = -20;
                    var snow = m.Add(ObjectsType.SnowSD, "Snow");
                    // The station feeds the snow model the cold precipitation.
                    RSModel.AddLink(m.Model, m.Station, snow);

                    m.Solver.Solve(m.Model);

                    float[] swe = RSTestModel.ResultOf(snow, "SWE");
                    Assert.Equal(new DateTime(2020, 1, 2), m.Solver.SavedTimes[24]);
                    Assert.True(swe[23] > 0.02, $"snow pack before the reset date was {swe[23]} m");
                    // Without the reset the pack holds the value it had at record 23; with it the
                    // pack is 0 from the reset date to the end.
                    Assert.Equal(reset ? 0 : swe[23], swe[24]);
                    Assert.Equal(reset ? 0 : swe[23], swe[^1]);
                }
            }
            finally
            {
                // Settings are static, so ResetHsnow is put back for the tests that follow.
                Settings.ResetHsnow = false;
            }
        }

        [Fact]
        public void StationFeedsRainTemperatureAndEtpToEveryModelThatTakesThem()
        {
            var station = RSModel.CreateObject(ObjectsType.Station);
            foreach (var type in new[] { ObjectsType.GR3, ObjectsType.GR4J, ObjectsType.GSM, ObjectsType.HBV, ObjectsType.HBV92, ObjectsType.SAC, ObjectsType.SOCONT, ObjectsType.SnowSD })
            {
                var model = RSModel.CreateObject(type);
                // The expected links are those of P, T and ETP that the model has as inputs, each
                // joined to the input of the same name.
                var expected = new[] { "P", "T", "ETP" }.Where(name => model.Inputs.Any(i => i.Name == name)).Select(name => name + ">" + name);
                // GR3 differs: rain goes to its input i and no T link is expected.
                if (type == ObjectsType.GR3) expected = new[] { "P>i", "ETP>ETP" };

                // The pairs must come in the order P, T, ETP.
                Assert.Equal(expected, RSModel.GetUpDownDataLinks(station, model).Select(l => l.SourceName + ">" + l.TargetName));
            }
        }

        [Fact]
        public void SnowAndHbvModelsMakeFlowFromTheStationsRain()
        {
            var m = RSTestModel.Basin();
            var snow = m.Add(ObjectsType.SnowSD, "Snow");
            var hbv = m.Add(ObjectsType.HBV, "HBV basin");
            var outlet = m.Add(ObjectsType.Junction, "Outlet");
            // The basin's own links are cleared so the GR3 is fed only through the snow model.
            m.Model.Links.Clear();
            RSModel.AddLink(m.Model, m.Station, snow);
            RSModel.AddLink(m.Model, snow, m.GR3);
            RSModel.AddLink(m.Model, m.GR3, m.Junction);
            RSModel.AddLink(m.Model, m.Station, hbv);
            // Two chains: station→snow→GR3→junction and station→HBV→outlet.
            RSModel.AddLink(m.Model, hbv, outlet);

            m.Solver.Solve(m.Model);

            // Both outlets get flow, so rain passes through the snow and HBV models.
            Assert.True(RSTestModel.ResultOf(m.Junction, "QDown").Max() > 0);
            Assert.True(RSTestModel.ResultOf(outlet, "QDown").Max() > 0);
        }
    }
}
