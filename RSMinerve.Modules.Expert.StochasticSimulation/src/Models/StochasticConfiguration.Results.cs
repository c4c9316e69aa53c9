/*
 * Builds the text summaries, statistics, CSV export and model-object lists for a batch of
 * stochastic simulation runs on a hydrological model. SolveWithNewValues resets every result and
 * statistic list, saves the model's parameters to a temporary file, runs one initial simulation
 * and writes fixed initial values into unselected parameters and initial states. PostProcess later
 * writes the outcome to the log and imports the parameters back from that same file, so it must
 * follow SolveWithNewValues. statisticals reduces the per-run series in mResultsSeries to per-date
 * average, quartiles, min and max, which the read-only list properties and ExportResults expose.
 * UpdateModelObjects rebuilds the zone and object lists from the active project while keeping
 * earlier selections and settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Practices.Prism.Mvvm;
using System.Collections.Specialized;
using RSMinerve.Base;
using RSMinerve.RS;
using RSMinerve.RS.HydroObjects.Base;
using RSMinerve.RS.Tools.StochasticSimulation;

namespace RSMinerve.Modules.Expert.StochasticSimulation.Models
{
    public partial class StochasticConfiguration : BindableBase
    {
        #region declaracions

        /// <summary>
        /// Writes the initial parameters.
        /// </summary>
        /// <returns></returns>
        private string WriteInitialParameters()
        {
            // Collects one tab-indented line per selected parameter, each ending in "\n"; with no
            // selected parameters the result is an empty string.
            string initialParameters = "";

            // mParameterZones is read with the same index i, so it must hold one zone per entry of
            // mSelectedParameters, in the same order.
            for (int i = 0; i <= mSelectedParameters.Count - 1; i++)
            {
                UnitEnum mCustomUnit = mSelectedParameters[i].CustomUnit;

                // For zone-specific parameters the value is read from the matching objects in
                // StochasticModels rather than from ValueModel.
                if (mSelectedParameters[i].DifferentZones)
                {
                    // The set only ever holds the first value found; each later value is compared
                    // with it. Example: matching values 0.5, 0.5, 0.7 set different to true at the
                    // third object.
                    var distinctValues = new HashSet<double>();
                    bool different = false;

                    for (int e = 0; e <= StochasticModels.Count - 1; e++)
                    {
                        // Once a difference is found, the remaining objects are skipped.
                        if (!different)
                        {
                            // An object matches when both its type and its zone equal those of the
                            // selected parameter; & on bools evaluates both sides but gives the
                            // same result as &&.
                            if (mSelectedParameters[i].Tipo == StochasticModels[e].Type &
                                mParameterZones[i] == StochasticModels[e].Zone)
                            {
                                foreach (Parameter p in StochasticModels[e].Parameters)
                                {
                                    if (p.Name == mSelectedParameters[i].Name)
                                    {
                                        if (distinctValues.Count == 0)
                                        {
                                            distinctValues.Add(p.Value);
                                        }
                                        else
                                        {
                                            if (!distinctValues.Contains(p.Value))
                                            {
                                                different = true;
                                            }
                                        }

                                        // Only the first parameter with the matching name in each
                                        // object is taken.
                                        break;
                                    }
                                }
                            }
                        }
                    }

                    if (different)
                    {
                        initialParameters = initialParameters + "\t" +
                                            System.Enum.GetName(typeof(ObjectsType), mSelectedParameters[i].Tipo) + " - " + mSelectedParameters[i].Name + " - Zone " + mParameterZones[i] + " = Different Values";
                        initialParameters = initialParameters + "\n";
                    }
                    else
                    {
                        // If no object matched, distinctValues is empty and First() throws
                        // InvalidOperationException, so at least one object of this type and zone
                        // must carry the parameter.
                        initialParameters = initialParameters + "\t" +
                                            System.Enum.GetName(typeof(ObjectsType), mSelectedParameters[i].Tipo) + " - " + mSelectedParameters[i].Name + " - Zone " + mParameterZones[i] + " = " +
                                            RoundValue(mCustomUnit, Convert.ToDouble(distinctValues.First()));
                        initialParameters = initialParameters + "\n";
                    }
                }
                else
                {
                    // Parameters flagged NeverEnabledFromModel are written as "Different Values"
                    // without reading any value.
                    if (mSelectedParameters[i].NeverEnabledFromModel == true)
                    {
                        initialParameters = initialParameters + "\t" +
                                            System.Enum.GetName(typeof(ObjectsType), mSelectedParameters[i].Tipo) + " - " + mSelectedParameters[i].Name + " = Different Values";
                        initialParameters = initialParameters + "\n";
                    }
                    else
                    {
                        // Otherwise the single model value is rounded according to the parameter's
                        // custom unit before being written.
                        initialParameters = initialParameters + "\t" +
                                            System.Enum.GetName(typeof(ObjectsType), mSelectedParameters[i].Tipo) + " - " + mSelectedParameters[i].Name + " = " +
                                            RoundValue(mCustomUnit, Convert.ToDouble(mSelectedParameters[i].ValueModel));
                        initialParameters = initialParameters + "\n";
                    }
                }
            }

            return initialParameters;
        }
        /// <summary>
        /// Chooses the number of decimal digits by unit: 15 for Millimeters, 10 for
        /// MillimetersPerHour, and 7 for MillimetersPerDay and any other unit. Example: 0.123456789
        /// in MillimetersPerDay becomes 0.1234568. Math.Round without a mode rounds midpoints to
        /// even.
        /// </summary>
        private double RoundValue(UnitEnum mCustomUnit, double value)
        {
            if (mCustomUnit == UnitEnum.Millimeters)
            {
                value = Math.Round(value, 15);
            }
            else if (mCustomUnit == UnitEnum.MillimetersPerHour)
            {
                value = Math.Round(value, 10);
            }
            else if (mCustomUnit == UnitEnum.MillimetersPerDay)
            {
                value = Math.Round(value, 7);
            }
            else if (mCustomUnit == UnitEnum.MillimetersPerHour)
            {
                value = Math.Round(value, 7);
            }
            else
            {
                value = Math.Round(value, 7);
            }

            return value;
        }
        
        /// <summary>
        /// Solves the with new values.
        /// </summary>
        /// <param name="iteration">The iteration.</param>
        /// <returns></returns>
        private async Task<bool> SolveWithNewValues(int iteration)
        {
            // solveOk is not changed after this line, so the method returns false only on the
            // fatal-model path below.
            bool solveOk = true;

            // Notifies bound views of ConfigDescription so the title matches the current
            // configuration before the run starts.
            OnPropertyChanged(() => ConfigDescription);

            // Restarts the progress log with a start timestamp in the current culture's format.
            StringProcess = "Start: " + DateTime.Now.ToString() + "\n";
            StringCurrentIteration = "";
            // Each result and statistic list gets a new empty instance, so nothing from an earlier
            // batch remains; the export and statistic properties return these same instances.
            mParametersSeries = new List<double[]>();
            mICSeries = new List<double[]>();
            mResultsSeries = new List<List<float[]>>();
            mAverageSeries = new List<double[]>();
            mfirstQuartileSeries = new List<double[]>();
            msecondQuartileSeries = new List<double[]>();
            mthirdQuartileSeries = new List<double[]>();
            mMaxSeries = new List<double[]>();
            mMinSeries = new List<double[]>();

            ////// some some parameters have been obtain from the study case,
            ////// export to the temporal file with parameters
            sTempParametersFile = System.IO.Path.GetTempFileName();
            // Saves the current parameter set to a fresh temporary file; PostProcess imports it
            // back, undoing the values written into the model during the runs.
            mRSModel.ExportParameters(mRSModel.ActiveProject.Model, sTempParametersFile);

            string initialParameters = "";

            #region Create Initial Results

            try
            {
                // Runs one simulation with the model as it stands to produce the initial results.
                await StartSimulationAsync();
            }
            catch
            {
                // A caught exception ends the method only when the model validity is fatal; any
                // other exception is ignored and setup continues.
                if (mRSModel.ActiveProject.Model.ModelValidity.IsFatal)
                {
                    initialParameters = "The model has fatal errors and can not continue.\n";
                    // The log ends with the fatal-error message and an end timestamp; no parameter
                    // restore happens on this path.
                    StringProcess = StringProcess + initialParameters + "End: " + System.DateTime.Now.ToString() + "\n";
                    return false;
                }
            }

            // Snapshot of the log after the initial run; on normal completion PostProcess rebuilds
            // the final text from it, so anything appended after this point is replaced.
            mStringProcessBase = StringProcess;
            #endregion
            // Parameters that are neither selected for sampling nor taken from the model are fixed
            // to their InitialValue in every object of the same type, whatever its zone; "-"
            // leaves the current value untouched.
            for (int i = 0; i <= mStochasticParameters.Count - 1; i++)
            {
                if (mStochasticParameters[i].IsSelected == false & mStochasticParameters[i].FromModel == false)
                {
                    foreach (HydroObject hydroObject in StochasticModels)
                    {
                        foreach (Parameter p2 in hydroObject.Parameters)
                        {
                            if (hydroObject.Type == mStochasticParameters[i].Tipo & p2.Name == mStochasticParameters[i].Name)
                            {
                                if (mStochasticParameters[i].InitialValue != "-")
                                {
                                    p2.Value = Convert.ToDouble(mStochasticParameters[i].InitialValue);
                                }
                            }
                        }
                    }
                }
            }

            // Same step as above for initial conditions, writing into InitialStates instead of
            // Parameters.
            for (int i = 0; i <= mStochasticIC.Count - 1; i++)
            {
                if (mStochasticIC[i].IsSelected == false & mStochasticIC[i].FromModel == false)
                {
                    foreach (HydroObject hydroObject in StochasticModels)
                    {
                        foreach (Parameter p2 in hydroObject.InitialStates)
                        {
                            if (hydroObject.Type == mStochasticIC[i].Tipo & p2.Name == mStochasticIC[i].Name)
                            {
                                if (mStochasticIC[i].InitialValue != "-")
                                {
                                    p2.Value = Convert.ToDouble(mStochasticIC[i].InitialValue);
                                }
                            }
                        }
                    }
                }
            }

            return solveOk;
        }

        /// <summary>
        /// Posts the process.
        /// </summary>
        private void PostProcess()
        {
            // When mStop is set, the cancel text is appended to the current log; otherwise the log
            // is replaced by the snapshot from SolveWithNewValues plus a completion line naming
            // Iterations.
            if (mStop)
            {
                StringProcess = StringProcess + "\nProcess canceled by the user.";
            }
            else
            {
                StringProcess = mStringProcessBase + "\n" + "The " + Iterations + " simulations have been completed successfully.";
            }
            StringProcess = StringProcess + "\nEnd: " + System.DateTime.Now.ToString() + "\n";

            // Imports the parameters saved to the temporary file in SolveWithNewValues, restoring
            // the model to its state before the batch.
            RSModel.ImportParameters(mRSModel.ActiveProject.Model, sTempParametersFile);
        }

        /// <summary>
        /// Statisticalses this instance.
        /// </summary>
        private void statisticals()
        {
            // Statistics are computed only with at least three runs; with fewer, the statistic
            // lists keep their existing contents. mResultsSeries is indexed [run][series][date],
            // and every run is read with the series count and lengths of the first run.
            if (!(mResultsSeries == null) && mResultsSeries.Count > 2)
            {
                mAverageSeries = new List<double[]>();
                mfirstQuartileSeries = new List<double[]>();
                mthirdQuartileSeries = new List<double[]>();
                msecondQuartileSeries = new List<double[]>();
                mMaxSeries = new List<double[]>();
                mMinSeries = new List<double[]>();

                #region average
                // For each series i and date e, values are summed over all runs and divided by the
                // run count. Example: runs giving 2, 4 and 9 produce 5.
                for (int i = 0; i <= mResultsSeries[0].Count - 1; i++)
                {
                    double aux = 0;
                    double[] temp = new double[mResultsSeries[0][i].Count()];
                    for (int e = 0; e <= mResultsSeries[0][i].Count() - 1; e++)
                    {
                        for (int j = 0; j <= mResultsSeries.Count - 1; j++)
                        {
                            aux = aux + mResultsSeries[j][i][e];
                        }

                        aux = aux / mResultsSeries.Count;
                        temp[e] = aux;
                        // aux is reset so the next date starts its sum from zero.
                        aux = 0;
                    }

                    mAverageSeries.Add(temp);
                }
                #endregion

                //First, Second, Third quartils + max + min
                for (int i = 0; i <= mResultsSeries[0].Count - 1; i++)
                {
                    List<double> tempSeriesFirstQ = new List<double>();
                    List<double> tempSeriesSecondQ = new List<double>();
                    List<double> tempSeriesThirdQ = new List<double>();
                    List<double> tempSeriesMax = new List<double>();
                    List<double> tempSeriesMin = new List<double>();

                    // For each date, the values of all runs are gathered and sorted ascending so
                    // quartiles can be read by position.
                    for (int j = 0; j <= mResultsSeries[0][i].Count() - 1; j++)
                    {
                        List<double> tempList = new List<double>();

                        for (int e = 0; e <= mResultsSeries.Count - 1; e++)
                        {
                            tempList.Add(mResultsSeries[e][i][j]);
                        }

                        tempList.Sort();
                        int a = tempList.Count;
                        // Quartile positions are 1-based at (n+1)p; an integral position takes
                        // that element, otherwise the two neighbours are interpolated linearly.
                        // Example n=3: position 1 gives tempList[0]; n=5: position 1.5 gives
                        // 0.5*tempList[0] + 0.5*tempList[1].
                        if ((a + 1) % 4 == 0)
                        {
                            tempSeriesFirstQ.Add(tempList[(a + 1) / 4 - 1]);
                        }
                        else
                        {
                            double quartil1 = (a + 1) / 4.0;
                            int quartil1Int = (int)quartil1;
                            double quartil1double = quartil1 - quartil1Int;
                            tempSeriesFirstQ.Add(tempList[quartil1Int - 1] * (1 - quartil1double) +
                                                 tempList[quartil1Int] * (quartil1double));
                        }

                        // Median at position 2(n+1)/4. Example n=3: position 2 gives tempList[1];
                        // n=4: position 2.5 gives the mean of tempList[1] and tempList[2].
                        if ((2 * (a + 1)) % 4 == 0)
                        {
                            tempSeriesSecondQ.Add(tempList[(2 * (a + 1)) / 4 - 1]);
                        }
                        else
                        {
                            double quartil2 = 2 * (a + 1) / 4.0;
                            int quartil2Int = (int)quartil2;
                            double quartil2double = quartil2 - quartil2Int;
                            tempSeriesSecondQ.Add(tempList[quartil2Int - 1] * (1 - quartil2double) +
                                                  tempList[quartil2Int] * (quartil2double));
                        }

                        // Third quartile at position 3(n+1)/4. With n of at least three the
                        // interpolated indices stay inside the list: n=4 gives position 3.75,
                        // mixing tempList[2] and tempList[3].
                        if ((3 * (a + 1)) % 4 == 0)
                        {
                            tempSeriesThirdQ.Add(tempList[(3 * (a + 1)) / 4 - 1]);
                        }
                        else
                        {
                            double quartil3 = 3 * (a + 1) / 4.0;
                            int quartil3Int = (int)quartil3;
                            double quartil3double = quartil3 - quartil3Int;
                            tempSeriesThirdQ.Add(tempList[quartil3Int - 1] * (1 - quartil3double) +
                                                 tempList[quartil3Int] * quartil3double);
                        }

                        // Max and min are taken over the same sorted values of this date.
                        tempSeriesMax.Add(tempList.Max());
                        tempSeriesMin.Add(tempList.Min());
                    }

                    // One array per series, in the same order as the series of the first run.
                    mfirstQuartileSeries.Add(tempSeriesFirstQ.ToArray());
                    msecondQuartileSeries.Add(tempSeriesSecondQ.ToArray());
                    mthirdQuartileSeries.Add(tempSeriesThirdQ.ToArray());
                    mMaxSeries.Add(tempSeriesMax.ToArray());
                    mMinSeries.Add(tempSeriesMin.ToArray());
                }
            }
        }
        #region parameter selection

        /// <summary>
        /// Gets the average list.
        /// </summary>
        /// <value>
        /// The average list.
        /// </value>
        public List<double[]> AverageList
        {
            // Returns the stored list itself, not a copy; SolveWithNewValues and statisticals
            // replace it with a new instance, so a caller holding an older reference keeps the old
            // data. The other statistic properties below behave the same way.
            get { return mAverageSeries; }
        }

        /// <summary>
        /// Gets the first q list.
        /// </summary>
        /// <value>
        /// The first q list.
        /// </value>
        public List<double[]> FirstQList
        {
            get { return mfirstQuartileSeries; }
        }

        /// <summary>
        /// Gets the second q list.
        /// </summary>
        /// <value>
        /// The second q list.
        /// </value>
        public List<double[]> SecondQList
        {
            get { return msecondQuartileSeries; }
        }

        /// <summary>
        /// Gets the third q list.
        /// </summary>
        /// <value>
        /// The third q list.
        /// </value>
        public List<double[]> ThirdQList
        {
            get { return mthirdQuartileSeries; }
        }

        /// <summary>
        /// Gets the maximum list.
        /// </summary>
        /// <value>
        /// The maximum list.
        /// </value>
        public List<double[]> MaxList
        {
            get { return mMaxSeries; }
        }

        /// <summary>
        /// Gets the minimum list.
        /// </summary>
        /// <value>
        /// The minimum list.
        /// </value>
        public List<double[]> MinList
        {
            get { return mMinSeries; }
        }

        /// <summary>
        /// Gets or sets the stochastic models.
        /// </summary>
        /// <value>
        /// The stochastic models.
        /// </value>
        public List<HydroObject> StochasticModels 
        {
            // Stores the given list by reference; WriteInitialParameters reads, and
            // SolveWithNewValues overwrites, parameter values in these objects.
            set { mStochasticModels = value; }
            get { return mStochasticModels; } 
        }

        /// <summary>
        /// Gets the configuration description.
        /// </summary>
        /// <value>
        /// The configuration description.
        /// </value>
        public string ConfigDescription    
        {
            // An order of 0 gives an empty string; otherwise the text names the configuration and
            // its order, e.g. "Stochastic Simulation: Base (Order 2)".
            get { if (mOrder.Equals(0))
                    return "";
                else
                    return "Stochastic Simulation: " + mConfigName + " (Order " + mOrder + ")"; }
        }
        #endregion

        /// <summary>
        /// Gets or sets the String Process
        /// </summary>
        /// <value>
        /// The String Process
        /// </value>
        public string StringProcess
        {
           get { return mStringProcess; }
           // Prism's SetProperty assigns and raises PropertyChanged only when the new value
           // differs from the current one.
           set { SetProperty(ref mStringProcess, value);  }
        }

        /// <summary>
        /// Gets or sets the String Current Routigne
        /// </summary>
        /// <value>
        /// The String Current Routigne
        /// </value>
        public string StringCurrentIteration
        {
           get { return mStringCurrentIteration; }
           set { SetProperty(ref mStringCurrentIteration, value);  }
        }

        #region Series Accessors
        /// <summary>
        /// Gets the series to export.
        /// </summary>
        /// <value>
        /// The series to export.
        /// </value>
        public List<List<float[]>> SeriesToExport
        {
            // Layout is [run][series][date]; ExportResults writes these values as per-simulation
            // columns.
            get { return mResultsSeries; }
        }

        /// <summary>
        /// Gets the parameters export.
        /// </summary>
        /// <value>
        /// The parameters export.
        /// </value>
        public List<double[]> ParametersExport
        {
            // One array per run, with values in the order of mSelectedParameters, matching the
            // header written by ExportResults.
            get { return mParametersSeries; }
        }

        /// <summary>
        /// Gets the ic export.
        /// </summary>
        /// <value>
        /// The ic export.
        /// </value>
        public List<double[]> ICExport
        {
            get { return mICSeries; }
        }

        /// <summary>
        /// Writes the results of the last batch as CSV (comma-separated, invariant culture): one
        /// row per simulation with the drawn parameters and initial conditions, then one row per
        /// saved date with the statistics across simulations of each selected series (when there
        /// are any) and its value in each simulation.
        /// </summary>
        public void ExportResults(string fileName)
        {
            // Invariant culture keeps "." as the decimal separator and a fixed date format
            // regardless of system settings.
            var culture = System.Globalization.CultureInfo.InvariantCulture;
            // StreamWriter creates or overwrites the file; the using block flushes and closes it
            // even if writing throws.
            using (var writer = new StreamWriter(fileName))
            {
                var header = new List<string> { "Simulation" };
                // Header columns follow the same order as the values in each parameter and
                // initial-condition array.
                for (int i = 0; i <= mSelectedParameters.Count - 1; i++) header.Add(ColumnName(mSelectedParameters[i], mParameterZones[i]));
                for (int i = 0; i <= mSelectedIC.Count - 1; i++) header.Add(ColumnName(mSelectedIC[i], mICZones[i]));
                // Header cells are quoted because names may contain commas; numeric data cells are
                // written unquoted.
                writer.WriteLine(string.Join(",", header.Select(Quote)));

                // One row per run; mParametersSeries and mICSeries are read by run index, so each
                // needs at least as many entries as mResultsSeries when its selection is not
                // empty.
                for (int run = 0; run <= mResultsSeries.Count - 1; run++)
                {
                    var row = new List<string> { (run + 1).ToString(culture) };
                    if (mSelectedParameters.Count > 0) row.AddRange(mParametersSeries[run].Select(v => v.ToString(culture)));
                    if (mSelectedIC.Count > 0) row.AddRange(mICSeries[run].Select(v => v.ToString(culture)));
                    writer.WriteLine(string.Join(",", row));
                }

                // A blank line separates the per-run table from the per-date table.
                writer.WriteLine();
                int seriesCount = mResultsSeries.Count > 0 ? mResultsSeries[0].Count : 0;
                // Statistic columns are written only when statisticals produced one average array
                // per series; for example, with two runs the averages stay empty and only the
                // per-run columns appear.
                bool withStatistics = mAverageSeries.Count == seriesCount && seriesCount > 0;
                var statistics = new[] { mAverageSeries, mfirstQuartileSeries, msecondQuartileSeries, mthirdQuartileSeries, mMinSeries, mMaxSeries };
                var statisticNames = new[] { "Average", "First quartile", "Median", "Third quartile", "Min", "Max" };

                header = new List<string> { "Date" };
                for (int s = 0; s <= seriesCount - 1; s++)
                {
                    // The series name comes from mCurrentSelecion at the same index when it has
                    // one, otherwise a numbered fallback such as "Series 3".
                    string name = s <= mCurrentSelecion.Count - 1 ? mCurrentSelecion[s].ObjectName + " - " + mCurrentSelecion[s].Data : "Series " + (s + 1);
                    // Each series gets six statistic columns, in the order of statisticNames,
                    // followed by one column per run.
                    if (withStatistics) header.AddRange(statisticNames.Select(n => name + " - " + n));
                    for (int run = 0; run <= mResultsSeries.Count - 1; run++) header.Add(name + " - Simulation " + (run + 1));
                }
                writer.WriteLine(string.Join(",", header.Select(Quote)));

                // One row per saved time; a null mSavedTimes yields no data rows.
                for (int t = 0; t <= (mSavedTimes == null ? 0 : mSavedTimes.Length) - 1; t++)
                {
                    var row = new List<string> { mSavedTimes[t].ToString("yyyy-MM-dd HH:mm:ss", culture) };
                    for (int s = 0; s <= seriesCount - 1; s++)
                    {
                        // A date beyond the end of a shorter array writes an empty cell instead of
                        // throwing.
                        if (withStatistics) row.AddRange(statistics.Select(l => t < l[s].Length ? l[s][t].ToString(culture) : ""));
                        for (int run = 0; run <= mResultsSeries.Count - 1; run++)
                            row.Add(t < mResultsSeries[run][s].Length ? mResultsSeries[run][s][t].ToString(culture) : "");
                    }
                    writer.WriteLine(string.Join(",", row));
                }
            }
        }

        private static string ColumnName(StochasticParameter parameter, string zone)
        {
            // Builds "type - name", adding " - Zone <zone>" only for zone-specific parameters, so
            // the same name can appear once per zone.
            return Enum.GetName(typeof(ObjectsType), parameter.Tipo) + " - " + parameter.Name + (parameter.DifferentZones ? " - Zone " + zone : "");
        }

        private static string Quote(string text)
        {
            // Wraps the text in double quotes and doubles any inner quote, as CSV expects.
            // Example: a"b becomes "a""b".
            return "\"" + text.Replace("\"", "\"\"") + "\"";
        }
        #endregion

        #region events

        /// <summary>
        /// Occurs when [stochastic simulation stopped].
        /// </summary>
        public event NotifyCollectionChangedEventHandler StochasticSimulationStopped;

        /// <summary>
        /// Called when [stochastic simulation stopped].
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        public void OnStochasticSimulationStopped(object sender, EventArgs e)
        {
            // Raised only when there are subscribers and the calling thread is a background
            // thread; calls from a foreground thread raise nothing. The original EventArgs is
            // passed as the single changed item with action Add.
            if (StochasticSimulationStopped != null && System.Threading.Thread.CurrentThread.IsBackground)
            {
                StochasticSimulationStopped(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, e));
            }
        }

        /// <summary>
        /// Occurs when [new stochastic iteration].
        /// </summary>
        public event NotifyCollectionChangedEventHandler NewStochasticIteration;


        /// <summary>
        /// Called when [new stochastic iteration].
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        private void OnNewStochasticIteration(object sender, EventArgs e)
        {
            // Same rule as the stop event: subscribers are notified only from a background thread,
            // with e wrapped as the changed item.
            if (NewStochasticIteration != null && System.Threading.Thread.CurrentThread.IsBackground)
            {
                NewStochasticIteration(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, e));
            }
        }

        #endregion

        /// <summary>
        /// Updates the list of Zones and Objects to match the model
        /// This function should be called after importing model to a new RSMinerve Project
        /// </summary>
        private void UpdateModelObjects()
        {
            //List containing the selected zones
            List<StochasticZones> SelectedZones = new List<StochasticZones>();
            // Selected zones are remembered before the list is cleared so their selection can be
            // restored by name.
            foreach (StochasticZones zone in mStochasticZones)
            {
                if (zone.IsSelected)
                {
                    SelectedZones.Add(zone);
                }
            }
            //Updating Zones

            mStochasticZones.Clear();
            // Each zone of the active project gets a new entry wired to UpdateSelectedObjects;
            // with no active project the list stays empty.
            if (mRSModel.ActiveProject != null) {
                foreach (string zone in RSmodel.ActiveProject.Zones.ToList())
                {
                    mStochasticZones.Add(new StochasticZones(zone));
                    mStochasticZones[mStochasticZones.Count - 1].IsSelectedChanged +=
                        new NotifyCollectionChangedEventHandler(UpdateSelectedObjects);
                }
            }
            // Selection is restored by comparing zone names, so a zone missing from the new
            // project stays unselected.
            foreach (StochasticZones zone in SelectedZones)
            {
                foreach (StochasticZones newZone in mStochasticZones)
                {
                    if (zone.Zone == newZone.Zone)
                    {
                        newZone.IsSelected = true;
                    }
                }
            }

            //List containing the selected objects
            List<StochasticObject> SelectedObjects = new List<StochasticObject>();
            // Selected objects are remembered by reference so their types can be matched after the
            // rebuild.
            foreach (StochasticObject stochasticObject in mStochasticObjects)
            {
                if (stochasticObject.IsSelected)
                {
                    SelectedObjects.Add(stochasticObject);
                }
            }

            List<StochasticObject> oldStochasticObjects = new List<StochasticObject>();

            // Copies the references to the current objects so their StochasticParameters and
            // StochasticIC settings survive the Clear below.
            foreach (StochasticObject stochasticObject in mStochasticObjects)
            {
                StochasticObject obj = stochasticObject;
                oldStochasticObjects.Add(obj);
            }

            List<HydroObject> selectedZoneObjects = new List<HydroObject>();

            //Updating Objects
            mStochasticObjects.Clear();
            if (mRSModel.ActiveProject != null)
            {
                // One entry is created per object type present in the model, and only when the
                // first object of that type has parameters.
                foreach (ObjectsType type in Enum.GetValues(typeof (ObjectsType)))
                {
                    selectedZoneObjects = mRSModel.FindObjectsByType(type).ToList();
                    if (selectedZoneObjects.Count > 0)
                    {
                        if (selectedZoneObjects.First().Parameters.Count > 0)
                        {
                            mStochasticObjects.Add(new StochasticObject(selectedZoneObjects));
                            mStochasticObjects[mStochasticObjects.Count - 1].IsSelectedChanged +=
                                new NotifyCollectionChangedEventHandler(UpdateSelectedObjects);
                        }
                    }
                }
            }

            // Sampling settings are carried over from the old entry of the same type; the first
            // matching old entry wins.
            for (int i = 0; i <= mStochasticObjects.Count - 1; i++)
            {
                // import StochasticParameters data

                for (int j = 0; j <= oldStochasticObjects.Count - 1; j++)
                {
                    if (mStochasticObjects[i].Type == oldStochasticObjects[j].Type)
                    {
                        mStochasticObjects[i].StochasticParameters = oldStochasticObjects[j].StochasticParameters;
                        mStochasticObjects[i].StochasticIC = oldStochasticObjects[j].StochasticIC;
                        break;
                    }
                }
            }

            // Entries whose type was selected before are selected again.
            bool atLeastOne = false; //At least one object and selected
            foreach (StochasticObject stochasticObject in SelectedObjects)
            {
                StochasticObject obj = stochasticObject;
                foreach (StochasticObject newStochasticObject in mStochasticObjects)
                {
                    if (newStochasticObject.Type == obj.Type)
                    {
                        newStochasticObject.IsSelected = true;
                        atLeastOne = true;
                    }
                }
            }
            // When nothing could be reselected, UpdateSelectedObjects is called directly with
            // placeholder sender and arguments so the dependent selection state is still
            // refreshed.
            if (!atLeastOne)
            {
                UpdateSelectedObjects(new object(), new EventArgs());
            }

            // Notifies views bound to Zones and StochasticObjects that both lists were rebuilt.
            OnPropertyChanged(() => Zones);
            OnPropertyChanged(() => StochasticObjects);
        }
        #endregion
    }
}
