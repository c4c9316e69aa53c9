/*
 * Saves a stochastic-simulation setup as indented XML, rebuilds the chosen hydro objects with
 * their candidate parameters and initial conditions from the object-type and zone selections,
 * checks the setup, and runs the batch. When a selection changes, UpdateSelectedObjects fills
 * mSelectedObjects first. It then calls SetParametersAndIC, which rebuilds mStochasticParameters
 * and mStochasticIC and calls CheckInitialValues and CheckDifferentZones to set per-entry flags
 * from those objects. StochasticTask validates the setup and expands each selected entry into one
 * item per zone where asked. It copies the dates to the solver, runs Run and recomputes the flags.
 * Stop sets mStop, which Run reads between iterations.
 */
using Microsoft.Practices.Prism.Mvvm;
using RSMinerve.Base;
using RSMinerve.RS;
using RSMinerve.RS.HydroObjects.Base;
using RSMinerve.RS.Tools.StochasticSimulation;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;

namespace RSMinerve.Modules.Expert.StochasticSimulation.Models
    {
    public partial class StochasticConfiguration : BindableBase
        {
        /// <summary>
        /// Builds the XML in memory and returns it as a string. Parameters and initial conditions
        /// are written in full whether selected or not, each carrying its ISSELECTED flag. Object
        /// types and zones are written only when selected. Booleans come out as "True"/"False", and
        /// enums and numbers use their parameterless ToString(), so a reader must parse that same
        /// text.
        /// </summary>
        public String Save()
            {
            using (StringWriter sw = new StringWriter())
                {
                XmlWriterSettings settings = new XmlWriterSettings();
                settings.Indent = true;
                // With no XML declaration, the output starts directly at the root element, so the
                // string can be placed inside another XML document.
                settings.OmitXmlDeclaration = true;
                settings.IndentChars = ("    ");

                // The writer lives inside the StringWriter's using block and is disposed before
                // sw.ToString() is read. Disposal flushes any buffered output, so the returned
                // text is complete.
                using (XmlWriter writer = XmlWriter.Create(sw, settings))
                    {
                    writer.WriteStartElement("STOCHASTICCONFIGURATION");

                    //Name
                    writer.WriteElementString("NAME", mConfigName);
                    writer.WriteElementString("ORDER", mOrder.ToString());
                    writer.WriteElementString("SIMULATIONS", mIterations.ToString());
                    writer.WriteElementString("SEED", mSeed.ToString());

                    //Selected Object Types
                    writer.WriteStartElement("OBJECTSTYPE");             
                    // Only selected types are written, by enum name, so on reading this list means
                    // "the selected types". Unselected types leave no trace.
                    for (int i = 0; i <= mStochasticObjects.Count - 1; i++)
                    {
                        if (mStochasticObjects[i].IsSelected)
                        {
                            writer.WriteElementString("ITEM", Enum.GetName(typeof(ObjectsType), mStochasticObjects[i].Type));
                        }
                    }
                    writer.WriteEndElement();

                    //Selected Zones
                    writer.WriteStartElement("SELECTEDZONES");
                        // Zones are written by their name string. Duplicated zone names would be
                        // written once per selected entry.
                        for (int i = 0; i <= mStochasticZones.Count - 1; i++)
                            {
                            if (mStochasticZones[i].IsSelected)
                                writer.WriteElementString("ITEM", mStochasticZones[i].Zone);
                            }
                    writer.WriteEndElement();

                    //Selection
                    if (!(mCurrentSelecion == null))
                        {
                        // Only present when a selection exists. INDEX is the position of the first
                        // entry in mSeriesSelection with the same name. For names ["A","B","B"]
                        // and a current selection "B", it writes INDEX 1. With no match, no INDEX
                        // element is written.
                        writer.WriteStartElement("CURRENTSELECTION");
                        writer.WriteElementString("NAME", mCurrentSelecion.Name);
                        for (int i = 0;
                             i <= mSeriesSelection.Count - 1;
                             i++)
                            {
                            if (mSeriesSelection[i].Name == mCurrentSelecion.Name)
                                {
                                writer.WriteElementString("INDEX", i.ToString());
                                break;
                                }
                            }
                        writer.WriteEndElement();
                        }

                    //Parameters
                    writer.WriteStartElement("PARAMETERS");

                    // The count comes before the PARAMETER elements, so a reader can size its list
                    // before reading the entries.
                    writer.WriteElementString("NUMPARAM", mStochasticParameters.Count.ToString());
                    for (int i = 0; i <= mStochasticParameters.Count - 1; i++)
                        {
                        writer.WriteStartElement("PARAMETER");         
                        writer.WriteElementString("ISSELECTED", mStochasticParameters[i].IsSelected.ToString());
                        writer.WriteElementString("MODEL", mStochasticParameters[i].Tipo.ToString());
                        writer.WriteElementString("NAME", mStochasticParameters[i].Name);
                        // MIN, MAX and INITIALVALUE are kept as the strings the user entered, not
                        // parsed numbers, so they round-trip exactly as typed.
                        writer.WriteElementString("MIN", mStochasticParameters[i].CustomMinValue);
                        writer.WriteElementString("MAX", mStochasticParameters[i].CustomMaxValue);
                        writer.WriteElementString("RANDOM", mStochasticParameters[i].IsRandom.ToString());
                        writer.WriteElementString("FROMMODEL", mStochasticParameters[i].FromModel.ToString());
                        writer.WriteElementString("INITIALVALUE", mStochasticParameters[i].InitialValue);
                        writer.WriteElementString("DIFFERENTZONES", mStochasticParameters[i].DifferentZones.ToString());
                        writer.WriteEndElement();
                        }

                    writer.WriteEndElement();

                    //Initial Conditions
                    writer.WriteStartElement("INITIALCONDITIONS");

                    // Same layout as PARAMETERS, under INITIALCONDITION elements, with the count
                    // written first.
                    writer.WriteElementString("NUMIC", mStochasticIC.Count.ToString());
                    for (int i = 0; i <= mStochasticIC.Count - 1; i++)
                        {
                        writer.WriteStartElement("INITIALCONDITION");
                        writer.WriteElementString("ISSELECTED", mStochasticIC[i].IsSelected.ToString());
                        writer.WriteElementString("MODEL", mStochasticIC[i].Tipo.ToString());
                        writer.WriteElementString("NAME", mStochasticIC[i].Name);
                        writer.WriteElementString("MIN", mStochasticIC[i].CustomMinValue);
                        writer.WriteElementString("MAX", mStochasticIC[i].CustomMaxValue);
                        writer.WriteElementString("RANDOM", mStochasticIC[i].IsRandom.ToString());
                        writer.WriteElementString("FROMMODEL", mStochasticIC[i].FromModel.ToString());
                        writer.WriteElementString("INITIALVALUE", mStochasticIC[i].InitialValue);
                        writer.WriteElementString("DIFFERENTZONES", mStochasticIC[i].DifferentZones.ToString());
                        writer.WriteEndElement();
                        }
                    writer.WriteEndElement();

                   
                    //Times
                    writer.WriteStartElement("TIMES");
                    // The time span and both time steps, each paired with its unit type.
                    // SIMULATIONTS/SIMTIMETYPE are the computation step and
                    // RECORDINGTS/RECTIMETYPE the saving step.
                    writer.WriteElementString("START", mDateStart.ToString());
                    writer.WriteElementString("END", mDateEnd.ToString());

                    writer.WriteElementString("SIMULATIONTS", mCustomDt.ToString());
                    writer.WriteElementString("SIMTIMETYPE", mCurrentDtType.ToString());

                    writer.WriteElementString("RECORDINGTS", mCustomDtSave.ToString());
                    writer.WriteElementString("RECTIMETYPE", mCurrentDtSaveType.ToString());

                    writer.WriteEndElement();

                    // Closes the root STOCHASTICCONFIGURATION element opened at the start.
                    writer.WriteEndElement();
                    }

                // Read after the writer's using block has ended, so all output has been flushed
                // into sw.
                return sw.ToString();
                }
            }



        #region "Functions"

        /// <summary>
        /// Event-handler signature; obj and e are not read. An object is kept when its type is
        /// selected and its Zone equals a selected zone's name. The result is grouped by type in
        /// mStochasticObjects order, which CheckDifferentZones relies on. Without an active project
        /// or model the list stays empty, but the flags and parameter lists below are still reset.
        /// </summary>
        public void UpdateSelectedObjects(object obj, EventArgs e)
            {
            mSelectedObjects.Clear();
            StochasticZones StochasticZone;

            if (mRSModel.ActiveProject != null)
                {
                if (mRSModel.ActiveProject.Model != null)
                    {
                    foreach (StochasticObject ObjectType in mStochasticObjects)
                        {
                        if (ObjectType.IsSelected)
                            {
                            foreach (HydroObject hydroObj in ObjectType.Objects)
                                {
                                foreach (StochasticZones zone in mStochasticZones)
                                    {
                                    StochasticZone = zone;
                                    if (StochasticZone.IsSelected)
                                        {
                                        if (StochasticZone.Zone == hydroObj.Zone)
                                            {
                                            // If two selected zone entries carried the same name,
                                            // the object would be added once for each of them.
                                            mSelectedObjects.Add(hydroObj);
                                        }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

            var CountSelected = 0;
            foreach (StochasticZones zone in mStochasticZones)
                {
                StochasticZone = zone;
                if (StochasticZone.IsSelected) CountSelected += 1;
                }

            // One column per zone only with two or more selected zones. Zero or one selected zone
            // gives ColumnPerZones false.
            if (CountSelected > 1)
                {
                ColumnPerZones = true;
                }
            else
                {
                ColumnPerZones = false;
                }

            OnPropertyChanged(() => SelectedObjects);

            // The select-all flags are written through their backing fields, so the property
            // setters are bypassed. The change notifications below are raised by hand so bound
            // views reread the cleared values.
            mSelAllP = false;
            mSelAllFromModelP = false;
            mSelAllInitialP = false;
            mSelAllRandomP = false;
            OnPropertyChanged(() => SelectedAllP);
            OnPropertyChanged(() => SelectedAllRandomP);
            OnPropertyChanged(() => SelectedAllFromModelP);
            OnPropertyChanged(() => SelectedAllInitialP);

            mSelAllIC = false;
            mSelAllFromModelIC = false;
            mSelAllInitialIC = false;
            mSelAllRandomIC = false;
            OnPropertyChanged(() => SelectedAllIC);
            OnPropertyChanged(() => SelectedAllRandomIC);
            OnPropertyChanged(() => SelectedAllFromModelIC);
            OnPropertyChanged(() => SelectedAllInitialIC);

            // Must follow the rebuild of mSelectedObjects, because the checks it runs read that
            // list.
            SetParametersAndIC();
            }

        /// <summary>
        /// Clears both lists, then adds every parameter and initial condition of each selected type
        /// that has at least one object in a selected zone. A selected type with no object in those
        /// zones contributes nothing.
        /// </summary>
        private void SetParametersAndIC()
            {
            IEnumerable<HydroObject> queryList;
            mStochasticParameters.Clear();
            mStochasticIC.Clear();

            List<string> mySelectedZones = new List<string>();
            foreach (StochasticZones zone in mStochasticZones)
                {
                if (zone.IsSelected)
                    {
                    mySelectedZones.Add(zone.Zone);
                    }
                }

            foreach (StochasticObject objType in mStochasticObjects)
                {
                if (objType.IsSelected)
                    {
                    // Where is lazy; Count() on the next line runs the zone filter.
                    queryList = objType.Objects.Where(o => mySelectedZones.Contains(o.Zone));
             
                    if (queryList.Count() > 0)
                        {
                        foreach (StochasticParameter p in objType.StochasticParameters)
                            {
                            mStochasticParameters.Add(p);
                            }
                        foreach (StochasticParameter p in objType.StochasticIC)
                            {
                            mStochasticIC.Add(p);
                            }
                        }
                    }
                }

            OnPropertyChanged(() => StochasticParameters);
            OnPropertyChanged(() => StochasticIC);
            // Raised after the lists are refilled but before CheckInitialValues and
            // CheckDifferentZones run. Handlers therefore see entries whose flags have not yet
            // been recomputed.
            StochasticParametersICsChanged?.Invoke(this, EventArgs.Empty);

            CheckInitialValues();
            CheckDifferentZones();
            }

        /// <summary>
        /// Sets NeverEnabledFromModel on each entry when the selected objects of its type disagree
        /// on its model value. The first object of the matching type gives the reference value, and
        /// every other object of that type is compared with it. Example: three objects with values
        /// 2, 2, 3 give reference 2; the third differs, so the flag becomes true. Index 0 is read
        /// directly, so at least one selected object must exist whenever the lists hold entries.
        /// </summary>
        private void CheckInitialValues()
            {
            int HydroObjIndex;
            int ParamIndex;
            Double Val;

            for (int i = 0; i <= mStochasticParameters.Count - 1; i++)
                {
                // Reset first, so an entry flagged in an earlier pass is cleared when its values
                // now agree.
                mStochasticParameters[i].NeverEnabledFromModel = false;
                Val = 0.0;
                HydroObjIndex = 0;
                for (int j = 0; j <= mSelectedObjects.Count - 1; j++)
                    {
                    if (mSelectedObjects[j].Type == mStochasticParameters[i].Tipo)
                        {
                        HydroObjIndex = j;
                        break;
                        }
                    }

                ParamIndex = 0;
                // No break, so when names repeat the last match wins. If no name matches,
                // ParamIndex stays 0 and the object's first parameter is read.
                for (int j = 0; j <= mSelectedObjects[HydroObjIndex].Parameters.Count - 1; j++)
                    {
                    if (mSelectedObjects[HydroObjIndex].Parameters[j].Name == mStochasticParameters[i].Name)
                        {
                        ParamIndex = j;
                        }
                    }
                Val = mSelectedObjects[HydroObjIndex].Parameters[ParamIndex].Value;

                for (int j = 0; j <= mSelectedObjects.Count - 1; j++)
                    {
                    if (mSelectedObjects[j].Type == mStochasticParameters[i].Tipo)
                        {
                        if (!mStochasticParameters[i].NeverEnabledFromModel)
                            {
                            foreach (Parameter Param in mSelectedObjects[j].Parameters)
                                {
                                if (Param.Name == mStochasticParameters[i].Name)
                                    {
                                    if (Param.Value != Val)
                                        {
                                        mStochasticParameters[i].NeverEnabledFromModel = true;
                                        // Leaves only the inner loop. The next object of the same
                                        // type then reaches the else branch and stops the outer
                                        // scan, since the answer is known.
                                        break;
                                        }
                                    }
                                }
                            }
                        else
                            {
                            break;
                            }
                        }
                    }
                }

            // Same check for initial conditions, comparing the objects' InitialStates instead of
            // Parameters.
            for (int i = 0; i <= mStochasticIC.Count - 1; i++)
                {
                mStochasticIC[i].NeverEnabledFromModel = false;
                Val = 0.0;
                HydroObjIndex = 0;
                for (int j = 0; j <= mSelectedObjects.Count - 1; j++)
                    {
                    if (mSelectedObjects[j].Type == mStochasticIC[i].Tipo)
                        {
                        HydroObjIndex = j;
                        break;
                        }
                    }

                ParamIndex = 0;
                for (int j = 0; j <= mSelectedObjects[HydroObjIndex].InitialStates.Count - 1; j++)
                    {
                    if (mSelectedObjects[HydroObjIndex].InitialStates[j].Name == mStochasticIC[i].Name)
                        {
                        ParamIndex = j;
                        }
                    }
                Val = mSelectedObjects[HydroObjIndex].InitialStates[ParamIndex].Value;

                for (int j = 0; j <= mSelectedObjects.Count - 1; j++)
                    {
                    if (mSelectedObjects[j].Type == mStochasticIC[i].Tipo)
                        {
                        if (!mStochasticIC[i].NeverEnabledFromModel)
                            {
                            foreach (Parameter Param in mSelectedObjects[j].InitialStates)
                                {
                                if (Param.Name == mStochasticIC[i].Name)
                                    {
                                    if (Param.Value != Val)
                                        {
                                        mStochasticIC[i].NeverEnabledFromModel = true;
                                        break;
                                        }
                                    }
                                }
                            }
                        else
                            {
                            break;
                            }
                        }
                    }
                }
            }

        /// <summary>
        /// First finds the types whose selected objects span more than one zone. It compares
        /// neighbours, which works because UpdateSelectedObjects keeps each type's objects
        /// together. Example: [R in zA, R in zB, S in zA] marks only R.
        /// </summary>
        private void CheckDifferentZones()
            {
            Dictionary<ObjectsType, bool> existsDifferentZones = new Dictionary<ObjectsType, bool>();

            for (int j = 1; j <= mSelectedObjects.Count - 1; j++)
                {
                if (mSelectedObjects[j].Type == mSelectedObjects[j - 1].Type)
                    {
                    if (mSelectedObjects[j].Zone != mSelectedObjects[j - 1].Zone)
                        {
                        if (!existsDifferentZones.ContainsKey(mSelectedObjects[j].Type))
                            {
                            existsDifferentZones.Add(mSelectedObjects[j].Type, true);
                            }
                        }
                    }
                }

            // For a type spanning zones, SameValueDZones checks agreement inside each zone, not
            // across zones. Each zone's first object sets that zone's value, and later objects in
            // the same zone are compared with it. Zone A with values 1, 1 and zone B with 5 stays
            // true; zone A with values 1, 2 gives false.
            for (int i = 0; i <= mStochasticParameters.Count - 1; i++)
                {
                if (existsDifferentZones.ContainsKey(mStochasticParameters[i].Tipo))
                    {
                    mStochasticParameters[i].ExistsDifferentZones = true;

                    Dictionary<string, double> Zones = new Dictionary<string, double>();
                    mStochasticParameters[i].SameValueDZones = true;

                    for (int j = 0;  j <= mSelectedObjects.Count - 1; j++)
                        {
                        if (mStochasticParameters[i].Tipo == mSelectedObjects[j].Type)
                            {
                            // If this object lacks the named parameter, the zone is not recorded.
                            // The next object in that zone then takes the first-seen role.
                            if (!Zones.ContainsKey(mSelectedObjects[j].Zone))
                                {
                                //add zone and default initial value with the first selected param
                                foreach (Parameter Param in mSelectedObjects[j].Parameters)
                                    {
                                    if (Param.Name == mStochasticParameters[i].Name)
                                        {
                                        Zones.Add(mSelectedObjects[j].Zone, Param.Value);
                                        break;
                                        }
                                    }
                                }
                            else
                                {
                                foreach (Parameter Param in mSelectedObjects[j].Parameters)
                                    {
                                    if (Param.Name == mStochasticParameters[i].Name)
                                        {
                                        if (Zones[mSelectedObjects[j].Zone] != Param.Value)
                                            {
                                            mStochasticParameters[i].SameValueDZones = false;
                                            }
                                        break;
                                        }
                                    }
                                }
                            }
                        }
                    }
                else
                    {
                    // SameValueDZones is not touched here, so it keeps whatever value it last had
                    // for an entry whose type is in one zone.
                    mStochasticParameters[i].ExistsDifferentZones = false;
                    }
                }

            // Same per-zone test for initial conditions, reading InitialStates.
            for (int i = 0; i <= mStochasticIC.Count - 1; i++)
                {
                if (existsDifferentZones.ContainsKey(mStochasticIC[i].Tipo))
                    {
                    mStochasticIC[i].ExistsDifferentZones = true;

                    Dictionary<string, double> Zones = new Dictionary<string, double>();
                    mStochasticIC[i].SameValueDZones = true;

                    for (int j = 0; j <= mSelectedObjects.Count - 1; j++)
                        {
                        if (mStochasticIC[i].Tipo == mSelectedObjects[j].Type)
                            {
                            if (!Zones.ContainsKey(mSelectedObjects[j].Zone))
                                {
                                //add zone and default initial value with the first selected param
                                foreach (Parameter Param in mSelectedObjects[j].InitialStates)
                                    {
                                    if (Param.Name == mStochasticIC[i].Name)
                                        {
                                        Zones.Add(mSelectedObjects[j].Zone, Param.Value);
                                        break;
                                        }
                                    }
                                }
                            else
                                {
                                foreach (Parameter Param in mSelectedObjects[j].InitialStates)
                                    {
                                    if (Param.Name == mStochasticIC[i].Name)
                                        {
                                        if (Zones[mSelectedObjects[j].Zone] != Param.Value)
                                            {
                                            mStochasticIC[i].SameValueDZones = false;
                                            }
                                        break;
                                        }
                                    }
                                }
                            }
                        }
                    }
                else
                    {
                    mStochasticIC[i].ExistsDifferentZones = false;
                    }
                }
            }

        /// <summary>
        /// Runs synchronously; StochasticAsync puts it on a background thread. On a validation
        /// failure it returns at once, because ValidateConfiguration has already set the message
        /// and raised the stopped event.
        /// </summary>
        public void StochasticTask()
            {
            if (!ValidateConfiguration()) return;

            mSelectedParameters = new List<StochasticParameter>();
            mParameterZones = new List<string>();

            // Builds two parallel lists in which entry k of mParameterZones is the zone for entry
            // k of mSelectedParameters. "0" marks an entry that is not split by zone. With
            // DifferentZones set, objects of the type in zones "Z1","Z2","Z1" give Distinct() in
            // first-seen order ["Z1","Z2"], so the entries become (P,"Z1") and (P,"Z2").
            for (int i = 0; i <= mStochasticParameters.Count - 1; i++)
                {
                if (mStochasticParameters[i].IsSelected)
                    {
                    mSelectedParameters.Add(mStochasticParameters[i]);
                    mParameterZones.Add("0");

                    if (mStochasticParameters[i].DifferentZones)
                        {
                        List<string> zones = new List<string>();
                        foreach (HydroObject obj
                        in mSelectedObjects)
                            {
                            if (obj.Type == mStochasticParameters[i].Tipo)
                                {
                                zones.Add(obj.Zone);
                                }
                            }

                        // When no selected object has the entry's type, the single "0" entry is
                        // kept.
                        if (zones.Count > 0)
                            {
                            List<String> Distinctzones = new List<string>();
                            Distinctzones = zones.Distinct().ToList();
                            mParameterZones[mParameterZones.Count - 1] = Distinctzones[0]; // Add it to first Item

                            for (int j = 1; j <= Distinctzones.Count - 1; j++)
                                {
                                mSelectedParameters.Add(mStochasticParameters[i]);
                                mParameterZones.Add("0");
                                mParameterZones[mParameterZones.Count - 1] = Distinctzones[j];
                                }
                            }
                        }
                    }
                }

            // Same expansion for initial conditions, into mSelectedIC and mICZones.
            mSelectedIC = new List<StochasticParameter>();
            mICZones = new List<string>();
            for (int i = 0; i <= mStochasticIC.Count - 1; i++)
                {
                if (mStochasticIC[i].IsSelected)
                    {
                    mSelectedIC.Add(mStochasticIC[i]);
                    mICZones.Add("0");

                    if (mStochasticIC[i].DifferentZones)
                        {
                        List<string> zones = new List<string>();
                        foreach (HydroObject obj
                        in mSelectedObjects)
                            {
                            if (obj.Type == mStochasticIC[i].Tipo)
                                {
                                zones.Add(obj.Zone);
                                }
                            }

                        if (zones.Count > 0)
                            {
                            List<String> Distinctzones = new List<string>();
                            Distinctzones = zones.Distinct().ToList();
                            mICZones[mICZones.Count - 1] = Distinctzones[0]; // Add it to first Item

                            for (int j = 1;                                                                                                                                          
                                 j <= Distinctzones.Count - 1;
                                 j++)
                                {
                                mSelectedIC.Add(mStochasticIC[i]);
                                mICZones.Add("0");
                                mICZones[mICZones.Count - 1] = Distinctzones[j];
                                }
                            }
                        }
                    }
                }

            // The solver takes the configured span before the run starts.
            RSmodel.ActiveProject.Solver.DateEnd = DateEnd;
            RSmodel.ActiveProject.Solver.DateStart = DateStart;

            // ToList makes a new list, so later rebuilds of mSelectedObjects do not change the
            // models used by this batch.
            StochasticModels = mSelectedObjects.ToList();

            IsComputing = true;
            // Cleared just before running, so a Stop made before this point does not cancel the
            // new batch.
            mStop = false;
            Run(); 

            //Check Initial Values
            CheckInitialValues();
            // Together with the CheckInitialValues call above, recomputes the flags from the
            // objects' values as they are after the batch.
            CheckDifferentZones();

            IsComputing = false;
            // Raised on every path that reaches here. When PreProcess fails, it has already raised
            // the event once, and the event is raised again here.
            OnStochasticSimulationStopped(new object(), new EventArgs());
            }

        /// <summary>
        /// Checks run in a fixed order and the first failure wins. Each failure sets
        /// ValidationMessage, raises the stopped event and returns false. The order is: object
        /// types, zones, matching objects, a current selection, a non-empty selection, at least one
        /// selected entry, per-entry ranges, then dates.
        /// </summary>
        public bool ValidateConfiguration()
            {
            // Cleared first so a passing check leaves no stale message.
            ValidationMessage = string.Empty;

            int CountObjectTypes = 0;

            for (int i = 0; i <= mStochasticObjects.Count - 1; i++)
                {
                if (mStochasticObjects[i].IsSelected)
                    {
                    CountObjectTypes++;
                    }
                }

            if (CountObjectTypes == 0)
                {
                ValidationMessage = "You need to select at least one object type in Stochastic Simulation " + ConfigName;
                OnStochasticSimulationStopped(new object(), new EventArgs());
                return false;
                }

            int CountSelectedZones = 0;
            foreach (StochasticZones zone in mStochasticZones)
                {
                if (zone.IsSelected) CountSelectedZones += 1;
                }

            if (CountSelectedZones == 0)
                {
                ValidationMessage = "You need to select at least one zone in Stochastic Simulation " + ConfigName;
                OnStochasticSimulationStopped(new object(), new EventArgs());
                return false;
                }

            // Depends on UpdateSelectedObjects having run after the last change to the type or
            // zone selections.
            if (mSelectedObjects.Count == 0)
                {
                ValidationMessage = "You need to select at least one zone containing an object of the selected object type(s) in Stochastic Simulation " + ConfigName;
                OnStochasticSimulationStopped(new object(), new EventArgs());
                return false;
                }

            if (mCurrentSelecion == null)
                {
                ValidationMessage = "You need to select at least one Selection in " + ConfigName;
                OnStochasticSimulationStopped(new object(), new EventArgs());
                return false;
                }

            if (mCurrentSelecion.Count==0)
                {
                ValidationMessage = "You need to select a Selection with at least one Item in " + ConfigName;
                OnStochasticSimulationStopped(new object(), new EventArgs());
                return false;
                }

            int CountSimulations = 0;
            for (int i = 0; i <= mStochasticParameters.Count - 1; i++)
                {
                if (mStochasticParameters[i].IsSelected)
                    {
                    CountSimulations++;
                    }
                }
            for (int i = 0; i <= mStochasticIC.Count - 1; i++)
                {
                if (mStochasticIC[i].IsSelected)
                    {
                    CountSimulations++;
                    }
                }

            if (CountSimulations == 0)
                {
                ValidationMessage = "You need to simulate at least one parameter or initial condition in " + ConfigName;
                OnStochasticSimulationStopped(new object(), new EventArgs());
                return false;
                }


            for (int i = 0; i <= mStochasticParameters.Count - 1; i++)
                {
                if (mStochasticParameters[i].IsSelected)
                    {
                    // Compares the raw strings, so "1" and "1.0" count as different and pass this
                    // test.
                    if (mStochasticParameters[i].CustomMinValue == mStochasticParameters[i].CustomMaxValue)
                        {
                        ValidationMessage = "MIN and MAX values can not be the same (" + Enum.GetName(typeof(ObjectsType), mStochasticParameters[i].Tipo) + "-" + mStochasticParameters[i].Name + ") in Stochastic Simulation " + ConfigName;
                        OnStochasticSimulationStopped(new object(), new EventArgs());
                        return false;
                        }

                    // For parameters, the numeric range is parsed only to check a user-defined
                    // initial value.
                    if (mStochasticParameters[i].IsInitial)
                        {
                        Double MinDParam = RSApplication.DoubleFromInvariantString(mStochasticParameters[i].CustomMinValue);
                        Double MaxDParam = RSApplication.DoubleFromInvariantString(mStochasticParameters[i].CustomMaxValue);
                        Double IVDParam = RSApplication.DoubleFromInvariantString(mStochasticParameters[i].InitialValue);

                        // IV must lie within [min, max], bounds included. With min 0, max 10 and
                        // IV 12, the check fails.
                        if (IVDParam > MaxDParam | IVDParam < MinDParam)
                            {
                            ValidationMessage = "Defined IV is out of the range (" + Enum.GetName(typeof(ObjectsType), mStochasticParameters[i].Tipo) + "-" + mStochasticParameters[i].Name + ") in Stochastic Simulation " + ConfigName;
                            OnStochasticSimulationStopped(new object(), new EventArgs());
                            return false;
                            }

                        }
                    }
                }

            for (int i = 0; i <= mStochasticIC.Count - 1; i++)
                {
                if (mStochasticIC[i].IsSelected)
                    {
                    if (mStochasticIC[i].CustomMinValue == mStochasticIC[i].CustomMaxValue)
                        {
                        ValidationMessage = "MIN and MAX values can not be the same (" + Enum.GetName(typeof(ObjectsType), mStochasticIC[i].Tipo) + "-" + mStochasticIC[i].Name + ") in Stochastic Simulation " + ConfigName;
                        OnStochasticSimulationStopped(new object(), new EventArgs());
                        return false;
                        }

                    // Initial conditions always have min and max parsed, and they also get an
                    // ordering check between them.
                    Double MinDParam = RSApplication.DoubleFromInvariantString(mStochasticIC[i].CustomMinValue);
                    Double MaxDParam = RSApplication.DoubleFromInvariantString(mStochasticIC[i].CustomMaxValue);

                    // Both sides test the same thing, so this fails only when min exceeds max.
                    // Example: min 5, max 2 fails; min 2, max 5 passes.
                    if (MinDParam > MaxDParam | MaxDParam < MinDParam)
                        {
                        ValidationMessage = "MIN and MAX values of " + Enum.GetName(typeof(ObjectsType), mStochasticIC[i].Tipo) + "-" + mStochasticIC[i].Name + " are wrong in " + ConfigName; ;
                        OnStochasticSimulationStopped(new object(), new EventArgs());
                        return false;
                        }

                    if (mStochasticIC[i].IsInitial)
                        {
                        Double IVDParam = RSApplication.DoubleFromInvariantString(mStochasticIC[i].InitialValue);

                        if (IVDParam > MaxDParam | IVDParam < MinDParam)
                            {
                            ValidationMessage = "Defined IV is out of the range (" + Enum.GetName(typeof(ObjectsType), mStochasticIC[i].Tipo) + "-" + mStochasticIC[i].Name + ") in Stochastic Simulation " + ConfigName;
                            OnStochasticSimulationStopped(new object(), new EventArgs());
                            return false;
                            }
                        }

                    }
                }


            // The end must be strictly after the start; equal dates are rejected too.
            if (DateStart == DateEnd | DateEnd < DateStart)
                {
                ValidationMessage = "The defined dates are not correct";
                OnStochasticSimulationStopped(new object(), new EventArgs());
                return false;
                }

            return true;
            }

        /// <summary>
        /// Only sets the flag. Run reads it before each iteration, so an iteration already under
        /// way finishes, and PostProcess still runs afterwards.
        /// </summary>
        public void Stop()
            {
            mStop = true;
            }

        /// <summary>
        /// The extra braces only scope blocks. .Result makes each awaited step finish before the
        /// next one starts, so everything runs in order on the calling thread. An early return
        /// skips both the iterations and PostProcess.
        /// </summary>
        private void Run()
            {
            {
                if (!PreProcess().Result) return;
            };

            // The set-up runs once: it resets the series, snapshots the parameters and runs a
            // first simulation. A model with fatal errors ends the batch here.
            if (!SolveWithNewValues(0).Result) return;

            {
                // A single Random is created per batch and shared by all iterations, so successive
                // runs draw different values. A non-zero Seed repeats the same draws.
                mRandomNumber = Seed == 0 ? new Random() : new Random(Seed);
                // Iterations are numbered from 1 because 0 is the set-up run above. When
                // Iterations is zero or negative, no iteration runs.
                for (int SimNum = 1; SimNum <= Iterations; SimNum++)
                    {
                    if (mStop) break;

                    {
                        // The bool result is discarded, and the next iteration starts only after
                        // this one completes.
                        bool result = SimulationAsync(SimNum).Result;
                    };
                    }
            }

            // Reached after all iterations or after a Stop, but not after a failed set-up.
            PostProcess();
            }
            #region "Async"

            /// <summary>
            /// Runs StochasticTask on a background thread, where the stopped and iteration events
            /// are raised.
            /// </summary>
            public System.Threading.Tasks.Task StochasticAsync()
            {
                // Any exception thrown by StochasticTask is stored in the returned task rather
                // than thrown here. It surfaces only when the task is awaited or waited on.
                return System.Threading.Tasks.Task.Run(() => StochasticTask());
            }

            /// <summary>
            /// Occurs when a batch of simulations starts.
            /// </summary>
            public event System.Collections.Specialized.NotifyCollectionChangedEventHandler StochasticSimulationStarted;

            /// <summary>
            /// Raises the start notification.
            /// </summary>
            private void OnStochasticSimulationStarted()
            {
                // The start is reported with a Reset action and carries no changed items.
                StochasticSimulationStarted?.Invoke(this, new System.Collections.Specialized.NotifyCollectionChangedEventArgs(System.Collections.Specialized.NotifyCollectionChangedAction.Reset));
            }

            async System.Threading.Tasks.Task StartSimulationAsync()
            {
                // Runs the model's StartSimulation on the thread pool and completes when it
                // returns.
                await System.Threading.Tasks.Task.Run(() => mRSModel.StartSimulation());
            }

            /// <summary>
            /// Contains no await, so it finishes on the calling thread and hands back an
            /// already-completed task. The .Result in Run therefore does not block.
            /// </summary>
            async System.Threading.Tasks.Task<bool> PreProcess()
            {
                try
                {
                    // An exception of any type from a handler leads to the single message below;
                    // handlers signal the condition by throwing.
                    OnStochasticSimulationStarted(); // the init process test if the RS Minerve Software is not running
                }
                catch (Exception)
                {
                    ValidationMessage = "Another instance of RS Minerve is running, you need to close it to use Stochastic Simulations.";
                    OnStochasticSimulationStopped(new object(), new EventArgs());
                    // Sets mStop as well. Run already returns on false, and StochasticTask clears
                    // mStop at the start of the next batch.
                    Stop();
                    return false;
                }
                return true;
            }
               
            #endregion

            #endregion
        }
    }
