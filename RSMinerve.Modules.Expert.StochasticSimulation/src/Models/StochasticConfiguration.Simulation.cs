/*
 * Runs one iteration of a stochastic simulation: it picks a value for each selected parameter and
 * initial condition, writes those values into the matching hydro objects, runs the model, then
 * stores the inputs and a copy of the selected results in series that statisticals() works on. The
 * first iteration can take model values or fixed inputs, while later iterations always draw from
 * each selection's distribution. The selections, zone lists, random source and series are fields
 * shared with the other parts of the partial class, and each zone list is read by the same index
 * as its selection list. A set stop flag makes the method return false before or after the run.
 */
using Microsoft.Practices.Prism.Mvvm;
using OxyPlot;

using RSMinerve.RS;
using RSMinerve.RS.HydroObjects.Base;
using RSMinerve.Base;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace RSMinerve.Modules.Expert.StochasticSimulation.Models
{
    /// <summary>
    /// Overall Configuration of stochastic simulation
    /// </summary>
    public partial class StochasticConfiguration : BindableBase
    {
        public delegate void CollectionChangedEventHandler(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e);

        /// <summary>
        /// Returns true once a run has been stored, its statistics updated and the iteration event
        /// raised. Iterations are counted from 1, since only the value 1 selects the
        /// first-iteration rules.
        /// </summary>
        public async Task<bool> SimulationAsync(int iteration)
        {
            double[] valuesP;
            double[] valuesIC;

            valuesP = null;
            valuesIC = null;

            UnitEnum unitP;
            UnitEnum istUnitP;
            UnitEnum toUnitP;

            UnitEnum unitIC;
            UnitEnum istUnitIC;
            UnitEnum toUnitIC;

            //Create random parameter values and assign them in the model for one simulation
            if (this.mSelectedParameters.Count > 0)
            {
                // A new array is made for each iteration, so each entry of mParametersSeries keeps
                // its own values; any entry not set below stays 0.
                valuesP = new Double[this.mSelectedParameters.Count];
                // On the first iteration a value can come from the model or from a fixed input.
                // Every later iteration draws from the distribution inside the custom range.
                if(iteration == 1)
                {
                    for (int i = 0; i <= this.mSelectedParameters.Count - 1; i++) { 
                        if (this.mSelectedParameters[i].FromModel == true) {
                            if(this.mSelectedParameters[i].DifferentZones == true) {
                                // Takes the first model whose type and zone match. The break after
                                // it ends the search even if that model has no parameter of that
                                // name, which leaves the value at 0. The value is converted from
                                // the model unit into the custom unit, so valuesP holds
                                // custom-unit values.
                                for (int j = 0; j <= this.mStochasticModels.Count - 1; j++)
                                {
                                if (this.mSelectedParameters[i].Tipo == this.mStochasticModels[j].Type & this.mParameterZones[i] == this.mStochasticModels[j].Zone)
                                {
                                    foreach (var prm in this.mStochasticModels[j].Parameters)
                                    {
                                        if (prm.Name == this.mSelectedParameters[i].Name)
                                        {
                                            valuesP[i] = Units.Instance.Convert(prm.Value, prm.Unit, prm.CustomUnit);
                                            break;
                                        }
                                    }
                                    break;
                                }
                            }
                            }
                            else
                            {
                            // Without zones, the selection's own model value is used directly.
                            valuesP[i] = this.mSelectedParameters[i].ValueModel;
                        }
                    }
                        else
                        {
                            // "-" marks an empty fixed input. Any other text is parsed as an
                            // invariant-culture number, so "0.25" gives 0.25 whatever the UI
                            // culture.
                            if (this.mSelectedParameters[i].InitialValue != "-")
                            {
                                valuesP[i] = RSApplication.DoubleFromInvariantString(this.mSelectedParameters[i].InitialValue);
                            }
                            else
                            {
                                // Drawn from the parameter's distribution within [min, max].
                                valuesP[i] = this.mSelectedParameters[i].NextValue(this.mRandomNumber);
                            }
                    }
                }
                }
                else
                {
                    for (int i = 0; i <= this.mSelectedParameters.Count - 1; i++)
                    {
                        valuesP[i] = this.mSelectedParameters[i].NextValue(this.mRandomNumber);
                    }
                }
                
                // Stored before the models are updated or run, so the entry is present even when a
                // stop makes the method return false.
                this.mParametersSeries.Add(valuesP);
                

                //Update models with random parameter values
                foreach (HydroObject hObject in this.StochasticModels)
                {
                    //Parameters
                    foreach (var parameter in hObject.Parameters)
                    {
                        // Each model parameter is compared with every selection, and a match needs
                        // both the object type and the parameter name.
                        for (int i = 0; i <= this.mSelectedParameters.Count - 1; i++)
                        {
                            if (hObject.Type == this.mSelectedParameters[i].Tipo & parameter.Name == this.mSelectedParameters[i].Name)
                            {
                                //give values
                                istUnitP = parameter.CustomUnit;
                                toUnitP = parameter.Unit;
                                if(this.mSelectedParameters[i].DifferentZones == true)
                                {
                                    if(hObject.Zone == this.mParameterZones[i])
                                    {
                                        // RoundValue rounds the value in the custom unit, and the
                                        // result is then converted into the parameter's own unit,
                                        // the reverse of the conversion made when reading from the
                                        // model. With zones, only objects in the selection's zone
                                        // change; without zones, every object of that type gets
                                        // the same value.
                                        parameter.Value = Units.Instance.Convert(RoundValue(istUnitP, valuesP[i]), istUnitP, toUnitP);
                                    }
                                }
                                else
                                {
                                    parameter.Value = Units.Instance.Convert(RoundValue(istUnitP, valuesP[i]), istUnitP, toUnitP);
                                }
                            }
                        }
                    }
                }
            }

            //Create random initial condition values and assign them in the model for one simulation
            if (this.mSelectedIC.Count > 0)
            {
                // Initial conditions follow the same rules as parameters, but they read
                // InitialStates and mICZones instead of Parameters and mParameterZones.
                valuesIC = new Double[this.mSelectedIC.Count];
                if (iteration == 1) {
                    for (int i = 0; i <= this.mSelectedIC.Count - 1; i++) {
                        if (this.mSelectedIC[i].FromModel == true) {
                            if(this.mSelectedIC[i].DifferentZones == true)
                        {
                                for (int j = 0; j <= this.mStochasticModels.Count - 1; j++)
                                {
                                    if (this.mSelectedIC[i].Tipo == this.mStochasticModels[j].Type & this.mICZones[i] == this.mStochasticModels[j].Zone)
                                    {
                                        foreach (var prm in this.mStochasticModels[j].InitialStates)
                                        {
                                            if (prm.Name == this.mSelectedIC[i].Name)
                                            {
                                                valuesIC[i] = Units.Instance.Convert(prm.Value, prm.Unit, prm.CustomUnit);
                                                break;
                                            }
                                        }
                                        break;
                                    }
                                }
                                }
                            else
                                {
                                valuesIC[i] = this.mSelectedIC[i].ValueModel;
                            }
                }
                        else
                        {
                            if (this.mSelectedIC[i].InitialValue != "-")
                            {
                                valuesIC[i] = RSApplication.DoubleFromInvariantString(this.mSelectedIC[i].InitialValue);
                            }
                            else
                            {
                            valuesIC[i] = this.mSelectedIC[i].NextValue(this.mRandomNumber);
                            }
                }
                    }
                }
                else
                {
                    for (int i = 0; i <= this.mSelectedIC.Count - 1; i++)
                    {
                        valuesIC[i] = this.mSelectedIC[i].NextValue(this.mRandomNumber);
                    }
                }
                
                // One array per iteration, in mSelectedIC order.
                this.mICSeries.Add(valuesIC);


                //Update models with corresponding initial condition values
                foreach (HydroObject hObject in this.StochasticModels)
                {
                    foreach (var parameter in hObject.InitialStates)
                    {
                        for (int i = 0; i <= this.mSelectedIC.Count - 1; i++)
                        {
                            if (hObject.Type == this.mSelectedIC[i].Tipo & parameter.Name == this.mSelectedIC[i].Name)
                            {
                                //give values
                                istUnitIC = parameter.CustomUnit;
                                toUnitIC = parameter.Unit;
                                if (this.mSelectedIC[i].DifferentZones == true)
                                {
                                    if(hObject.Zone == this.mICZones[i])
                                    {
                                        parameter.Value = Units.Instance.Convert(RoundValue(istUnitIC, valuesIC[i]), istUnitIC, toUnitIC);
                                    }
                                }
                                else
                                {
                                    parameter.Value = Units.Instance.Convert(RoundValue(istUnitIC, valuesIC[i]), istUnitIC, toUnitIC);
                                }
                            }
                        }
                    }
                }
            }

            // Checked both before and after the run, so a stop requested in between skips loading
            // results and statistics; the models keep the values written above.
            if (this.mStop)
            {
                return false;
            }

            //Simulation
            await this.StartSimulationAsync();

            if (this.mStop)
            {
                return false;
            }

            // The selections take the results of this run, and their dates are kept as the time
            // axis of the statistics.
            this.mRSModel.LoadResultsFromActiveModel();
            this.mSavedTimes = this.RSmodel.ActiveProject.Solver.SavedTimes.GetDateTimes();

            //Quick fix - if results didn't have saved Values we copy the times of the time interval
            foreach(var sr in this.mCurrentSelecion)
            {
                // An empty result list for the selected data means no values were saved. The
                // selection then gets the saved time values, cast to float.
                var results = sr.HydroObject.Results.Where(r => r.Count == 0 && r.Parameter.Name == sr.Data);
                if (results.Count() > 0)
                {
                    sr.Values = this.RSmodel.ActiveProject.Solver.SavedTimes.Values.Select(v => (float)v).ToArray();
                }
            }


            //Store simulation series
            List<float[]> simulationValueList = new List<float[]>();
            foreach (var sr in this.mCurrentSelecion)
            { 
                // A copy, since the next run writes its results into the same arrays.
                simulationValueList.Add(sr.Values.ToArray());
            }
            // mResultsSeries grows by one list per completed run, holding one array per selection
            // in mCurrentSelecion order.
            this.mResultsSeries.Add(simulationValueList);




            //Statistical series
            this.statisticals();

            //Update process feedback
            this.StringProcess = this.mStringProcessBase + "-----------------------------------------" + "\nSimulation " + iteration.ToString() + "\n";
            this.StringCurrentIteration = "Simulation " + iteration.ToString() + "\n";
            if(this.mSelectedParameters.Count> 0) {
                var StringCurrentParameters = "Current parameters:\n";
                for (int i = 0; i <= this.mSelectedParameters.Count - 1; i++)
                {
                    // Values are shown rounded in the custom unit, which is the same rounding that
                    // was written into the model.
                    unitP = mSelectedParameters[i].CustomUnit;
                    if(this.mSelectedParameters[i].DifferentZones == true)
                    {
                        // Zoned selections also name their zone, taken from mParameterZones at the
                        // same index.
                        StringCurrentParameters += "\t" + Enum.GetName(typeof(ObjectsType), this.mSelectedParameters[i].Tipo) + " - " + this.mSelectedParameters[i].Name + " - Zone " + this.mParameterZones[i] +" = " + RoundValue(unitP, valuesP[i]) + "\n";
                    }
                    else
                    {
                        StringCurrentParameters += "\t" + Enum.GetName(typeof(ObjectsType), this.mSelectedParameters[i].Tipo) + " - " + this.mSelectedParameters[i].Name + " = " + RoundValue(unitP, valuesP[i]) + "\n";
                    }
                    
                }
                this.StringCurrentIteration += StringCurrentParameters + "\n";
            }
            if(this.mSelectedIC.Count > 0) { 
                var StringCurrentIC = "Current IC:\n";
                for (int i = 0; i <= this.mSelectedIC.Count - 1; i++)
                {
                    unitIC = mSelectedIC[i].CustomUnit;
                    if (this.mSelectedIC[i].DifferentZones == true)
                    {
                        StringCurrentIC += "\t" + Enum.GetName(typeof(ObjectsType), this.mSelectedIC[i].Tipo) + " - " + this.mSelectedIC[i].Name + " - Zone " + this.mICZones[i] + " = " + RoundValue(unitIC, valuesIC[i]) + "\n";
                    }
                    else
                    {
                        StringCurrentIC += "\t" + Enum.GetName(typeof(ObjectsType), this.mSelectedIC[i].Tipo) + " - " + this.mSelectedIC[i].Name + " = " + RoundValue(unitIC, valuesIC[i]) + "\n";
                    }
                    
                }
                this.StringCurrentIteration += StringCurrentIC + "\n";
            }
            
            // Raised last, after the series, statistics and texts are up to date, so listeners see
            // the finished iteration.
            this.OnNewStochasticIteration(new Object(), new System.EventArgs());

            return true;
        }
    }
}
