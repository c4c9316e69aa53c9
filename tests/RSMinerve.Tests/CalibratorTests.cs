using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using RSMinerve.Base;
using RSMinerve.RS;
using RSMinerve.RS.HydroObjects;
using RSMinerve.RS.HydroObjects.Base;
using RSMinerve.RS.Tools.Algorithms;
using RSMinerve.RS.Tools.Calibration;
using Xunit;

namespace RSMinerve.Tests
{
    /// <summary>
    /// The calibration algorithms searching the basin model through Algorithm's objective function: a second reach's
    /// lag is calibrated so that its outflow matches the first reach's (lag 2 h); the objective function is the
    /// comparator's Nash coefficient, 1 at lag 2 h. CalibrationConfiguration's constructor needs WPF, and so does
    /// RunCalibration (its PreCalibration snapshots the parameters through ExportParametersToTxt, whose lambdas over
    /// DataPoints load PresentationCore for the Color field), so the search is started as RunCalibration starts it
    /// after its pre-run: the calibration lists in Algorithm's fields, then RunAlgorithm.
    /// </summary>
    [Collection("RS")]
    public class CalibratorTests
    {
        private sealed class Case
        {
            internal RSTestModel M;
            internal LagTime Reach;
            internal Comparator Comparator;
            internal RSModel RSModel;
            internal CalibrationParameter Lag;
            internal double[] Weights;
        }

        private static Case Basin(double min = 0, double max = 14400)
        {
            var c = new Case { M = RSTestModel.Basin() };
            c.Reach = (LagTime)c.M.Add(ObjectsType.LagTime, "Reach to calibrate");
            c.Reach.Parameters.Find("Lag").Value = 0;
            c.Reach.InitialStates.Find("QIni").Value = 0;
            RSModel.AddLink(c.M.Model, c.M.Junction, c.Reach);
            c.Comparator = (Comparator)c.M.Add(ObjectsType.Comparator, "Comparator");
            c.M.Model.Links.Add(c.M.Reach, c.Comparator, new DataLinks { new DataLink(CategoryEnum.Flow, UnitEnum.CubicMetersPerSecond, "QReference", "QDown", FlowEnum.Data) }, new DataLinks());
            c.M.Model.Links.Add(c.Reach, c.Comparator, new DataLinks { new DataLink(CategoryEnum.Flow, UnitEnum.CubicMetersPerSecond, "QSimulation", "QDown", FlowEnum.Data) }, new DataLinks());
            c.RSModel = RSTestModel.RSModelWith(RSTestModel.ProjectWithout(c.M.Model, c.M.Solver));

            // The lag is searched in [min, max] s, given in its preferred unit, from the model's value.
            Parameter lag = c.Reach.Parameters.Find("Lag");
            c.Lag = new CalibrationParameter(lag, ObjectsType.LagTime) { IsSelected = true, FromModel = true };
            c.Lag.CustomMinValue = RSApplication.ToInvariantString(Units.Instance.Convert(min, UnitEnum.Seconds, lag.CustomUnit));
            c.Lag.CustomMaxValue = RSApplication.ToInvariantString(Units.Instance.Convert(max, UnitEnum.Seconds, lag.CustomUnit));
            c.Weights = new double[c.Comparator.Indicators.Count];
            c.Weights[c.Comparator.Indicators.FindIndex(i => i.Name == "Nash")] = 1;
            return c;
        }

        private static void Set(Algorithm algorithm, string shortName, int value) =>
            ((IntegerParameter)algorithm.Parameters.First(p => p.ShortName == shortName)).Value = value;

        private static void Field(Algorithm algorithm, string name, object value) =>
            typeof(Algorithm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(algorithm, value);

        private static double[] Best(Algorithm algorithm) =>
            (double[])typeof(Algorithm).GetField("_bestParameters", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(algorithm);

        /// <summary>
        /// RunCalibration's steps after its pre-run: the lists, the initial OF of the model's own parameters as the
        /// best so far, and the algorithm from the model's value within the custom range.
        /// </summary>
        private static void Run(Case c, Algorithm algorithm)
        {
            Assert.Equal("", algorithm.ParameterValidation());
            Field(algorithm, "_calibrParameters", new List<CalibrationParameter> { c.Lag });
            Field(algorithm, "_parameterZones", new List<string> { "" });
            Field(algorithm, "_calibrModels", new List<HydroObject> { c.Reach });
            Field(algorithm, "_selectedComparator", new List<Comparator> { c.Comparator });
            Field(algorithm, "_vectorWeight", c.Weights);
            Field(algorithm, "_bestParameters", new double[1]);
            c.M.Solver.Solve(c.M.Model);
            algorithm.BestOF = c.Comparator.Indicators.First(i => i.Name == "Nash").Value;
            algorithm.OFEvolution.AddLast(algorithm.BestOF);

            double[] x0 = { Units.Instance.Convert(c.Reach.Parameters.Find("Lag").Value, UnitEnum.Seconds, c.Lag.CustomUnit) };
            double[] min = { RSApplication.DoubleFromInvariantString(c.Lag.CustomMinValue) };
            double[] max = { RSApplication.DoubleFromInvariantString(c.Lag.CustomMaxValue) };
            algorithm.GetType().GetMethod("RunAlgorithm", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(algorithm, new object[] { x0, min, max, algorithm.Rninit(algorithm.Seed) });
        }

        private static void AssertFoundTheLag(Case c, Algorithm algorithm)
        {
            double first = algorithm.OFEvolution.First();
            Assert.True(first < 0.99, $"the model's lag 0 gave Nash {first}");
            Assert.True(algorithm.BestOF > 0.999, $"best Nash {algorithm.BestOF}");
            Assert.True(algorithm.BestOFIteration > 0);
            Assert.Equal(algorithm.BestOF, algorithm.OFEvolution.Max(), 9);
            // The reach rounds its lag to the 1 h step, so every lag in [1.5 h, 2.5 h) gives Nash 1.
            Assert.InRange(Units.Instance.Convert(Best(algorithm)[0], c.Lag.CustomUnit, UnitEnum.Seconds), 5400, 8999.99);
        }

        [Theory]
        [InlineData(nameof(SceUa))]
        [InlineData(nameof(MCA))]
        [InlineData(nameof(CLHR))]
        public void EachAlgorithmFindsTheLagThatMatchesTheReference(string name)
        {
            var c = Basin();
            Algorithm algorithm = name == nameof(SceUa) ? new SceUa(c.RSModel) : name == nameof(MCA) ? new MCA(c.RSModel) : new CLHR(c.RSModel);
            Set(algorithm, "MAXN", 300);
            Set(algorithm, "SEED", 17);

            Run(c, algorithm);

            AssertFoundTheLag(c, algorithm);
        }

        [Fact]
        public void NoBestIsKeptWhenNothingBeatsTheModelsOwnParameters()
        {
            // The model's lag (2 h) is the optimum and lies outside [3 h, 4 h]: no value there beats its Nash, and an
            // equal one (SCE-UA also tries the starting point) does not replace the best either.
            var c = Basin(10800, 14400);
            c.Reach.Parameters.Find("Lag").Value = 7200;
            var sceUa = new SceUa(c.RSModel);
            Set(sceUa, "MAXN", 60);
            Set(sceUa, "SEED", 5);

            Run(c, sceUa);

            Assert.True(sceUa.Iteration > 1);
            Assert.Equal(0, sceUa.BestOFIteration);
            Assert.Equal(0, Best(sceUa)[0]);
            Assert.All(sceUa.OFEvolution.Skip(1), of => Assert.True(of <= sceUa.BestOF));
        }

        [Fact]
        public void AStoppedAlgorithmSimulatesNoIteration()
        {
            var c = Basin();
            var mca = new MCA(c.RSModel) { Stop = true };
            Set(mca, "SEED", 3);

            Run(c, mca);

            Assert.Equal(0, mca.Iteration);
            Assert.Single(mca.OFEvolution);
        }

        [Fact]
        public void CLHRSettingsReadBackAsSaved()
        {
            var saved = new CLHR(null);
            Set(saved, "DivLH", 20);
            Set(saved, "RLAUNCHES", 4);
            var text = new StringWriter();
            using (var writer = XmlWriter.Create(text))
                saved.WriteXmlParameters(writer);
            var doc = new XmlDocument();
            doc.LoadXml(text.ToString());

            var read = new CLHR(null);
            read.ReadXmlParameters(doc);

            Assert.Equal(20, ((IntegerParameter)read.Parameters.First(p => p.ShortName == "DivLH")).Value);
            Assert.Equal(4, ((IntegerParameter)read.Parameters.First(p => p.ShortName == "RLAUNCHES")).Value);
        }

        [Fact]
        public void MCAWidensTheNextGroupBeyondItsBestSamplesByTheRangeCoefficient()
        {
            // The first group draws lags over [0, 4 h]; its five best lie in [1.5 h, 2.5 h) (Nash 1). A range
            // coefficient of 0.9 widens their box into the 1 h or 3 h steps, so the second group also scores below 1.
            var c = Basin();
            var mca = new MCA(c.RSModel);
            Set(mca, "MAXN", 200);
            Set(mca, "SEED", 3);
            ((DoubleParameter)mca.Parameters.First(p => p.ShortName == "COEFRANG")).Value = 0.9;

            Run(c, mca);

            // OFEvolution: the model's own OF, the starting point, then the first and the second group.
            var secondGroup = mca.OFEvolution.Skip(2 + 100).Take(100).ToList();
            Assert.Equal(100, secondGroup.Count);
            Assert.Contains(secondGroup, of => of < 0.999);
        }

        [Fact]
        public void SceUaStopsWhenThePopulationHasConvergedToPEPS()
        {
            // The population gathers in [1.5 h, 2.5 h) of [0, 4 h]: its normalised range falls to a quarter or less,
            // below a PEPS of 0.5.
            var c = Basin();
            var sceUa = new SceUa(c.RSModel);
            Set(sceUa, "MAXN", 300);
            Set(sceUa, "SEED", 17);
            ((DoubleParameter)sceUa.Parameters.First(p => p.ShortName == "PEPS")).Value = 0.5;

            Run(c, sceUa);

            Assert.Contains("population has converged", sceUa.StopCriteriaMessage);
        }

        private static Algorithm Create(string name, RSModel rsModel) =>
            name == nameof(SceUa) ? new SceUa(rsModel) : name == nameof(MCA) ? new MCA(rsModel) : new CLHR(rsModel);

        [Theory]
        [InlineData(nameof(MCA), "NUMBEST", 101)]
        [InlineData(nameof(CLHR), "DivLH", 1)]
        [InlineData(nameof(CLHR), "STEPROS", 0)]
        public void ASettingTheRunCannotUseIsReported(string name, string shortName, int value)
        {
            // ITGR is 100: more best solutions than a group holds, a hypercube of one division, or no Rosenbrock step.
            Algorithm algorithm = Create(name, null);
            Set(algorithm, "SEED", 1);
            Assert.Equal("", algorithm.ParameterValidation());

            Set(algorithm, shortName, value);

            Assert.NotEqual("", algorithm.ParameterValidation());
        }

        [Theory]
        [InlineData(nameof(SceUa))]
        [InlineData(nameof(MCA))]
        [InlineData(nameof(CLHR))]
        public void AnAlgorithmReadsItsOwnSettingsAfterAnotherAlgorithmsSection(string name)
        {
            // MAXITER and SEED are names that all three algorithms write.
            Algorithm other = Create(name == nameof(MCA) ? nameof(CLHR) : nameof(MCA), null);
            Set(other, "MAXN", 1500);
            Set(other, "SEED", 3);
            Algorithm saved = Create(name, null);
            Set(saved, "MAXN", 700);
            Set(saved, "SEED", 9);
            var text = new StringWriter();
            using (var writer = XmlWriter.Create(text))
            {
                writer.WriteStartElement("SETTINGS");
                other.WriteXmlParameters(writer);
                saved.WriteXmlParameters(writer);
                writer.WriteEndElement();
            }
            var doc = new XmlDocument();
            doc.LoadXml(text.ToString());

            Algorithm read = Create(name, null);
            read.ReadXmlParameters(doc);

            Assert.Equal(700, ((IntegerParameter)read.Parameters.First(p => p.ShortName == "MAXN")).Value);
            Assert.Equal(9, ((IntegerParameter)read.Parameters.First(p => p.ShortName == "SEED")).Value);
        }

        [Fact]
        public void AnInvalidAlgorithmParameterIsReported()
        {
            var sceUa = new SceUa(null);
            Set(sceUa, "MAXN", 0);

            Assert.NotEqual("", sceUa.ParameterValidation());
        }
    }
}
