using System;
using System.Collections.Generic;
using System.Linq;
using RSMinerve.RS.HydroObjects.Base;
using Microsoft.Practices.Prism.Mvvm;
using System.IO;
using RSMinerve.Base;

namespace RSMinerve.RS
{
    /// <summary>
    /// Allows any function operation within RS.
    /// </summary>
    /// <remarks>Bindable class</remarks>
    public partial class RSModel : BindableBase
    {
        /// <summary>
        /// Adds a data link between two parameters of two models. The data transfer is bi-directionnal, which means that the upstream model transmits data to the downstream model and vice versa.
        /// </summary>
        /// <param name="model">Model who stores the data links.</param>
        /// <param name="upObject">Model of upstream parameter.</param>
        /// <param name="downObject">Model of downstream parameter.</param>
        public static void AddLink(Model model, HydroObject upObject, HydroObject downObject)
        {
            if (model == null) throw new ArgumentNullException("model");
            if (upObject == null) throw new ArgumentNullException("upObject");
            if (downObject == null) throw new ArgumentNullException("downObject");

            DataLinks upDownDataLinks = GetUpDownDataLinks(upObject, downObject);
            DataLinks downUpDataLinks = GetDownUpDataLinks(upObject, downObject);

            model.Links.Add(upObject, downObject, upDownDataLinks, downUpDataLinks);

            // When both ends are group interfaces, only the upstream one is validated.
            GroupInterface upInter = upObject as GroupInterface;
            if (upInter != null)
            {
                upInter.ValidateDataLink();
            }
            else
            {
                GroupInterface downInter = downObject as GroupInterface;
                if (downInter != null)
                {
                    downInter.ValidateDataLink();
                }
            }
        }

        /// <summary>
        /// Adds a data link between two models using given DataLinks.
        /// </summary>
        /// <param name="model">Model who stores the new data link.</param>
        /// <param name="upObject">Model who transmits data.</param>
        /// <param name="downObject">Model who receives data.</param>
        /// <param name="upDownDataLinks">Link who transmits the data from upstream model to downstream model.</param>
        /// <param name="downUpDataLinks">Link who transmits the data from downstream model to upstream model.</param>
        public void AddLink(Model model, HydroObject upObject, HydroObject downObject, List<DataLink> upDownDataLinks, List<DataLink> downUpDataLinks)
        {
            if (model == null) throw new ArgumentNullException("model");
            if (upObject == null) throw new ArgumentNullException("upObject");
            if (downObject == null) throw new ArgumentNullException("downObject");
            if (upDownDataLinks == null) throw new ArgumentNullException("upDownDataLinks");
            if (downUpDataLinks == null) throw new ArgumentNullException("downUpDataLinks");

            CheckParameterTypes(upObject, downObject, upDownDataLinks, downUpDataLinks);

            model.Links.Add(upObject, downObject, upDownDataLinks, downUpDataLinks);
        }

        /// <summary>
        /// Fills the datalinks of a model by an interface
        /// </summary>
        /// <param name="model">Model who stores the link.</param>
        /// <param name="groupInterface">Model who will store the datalinks.</param>
        /// <param name="source">Model who will receive the downstream datalinks and will transmit the upstream datalinks.</param>
        /// <param name="upDownVariables">Datalinks to downstream model from source model.</param>
        /// <param name="downUpVariables">Datalinks from downstream model to source model.</param>
        public static void AddLinkToDownInterface(Model model, GroupInterface groupInterface, HydroObject source, List<Tuple<string, Parameter, bool>> upDownVariables, List<Tuple<string, Parameter, bool>> downUpVariables)
        {
            if (model == null) throw new ArgumentNullException("model");
            if (groupInterface == null) throw new ArgumentNullException("groupInterface");
            if (source == null) throw new ArgumentNullException("source");
            if (upDownVariables == null) throw new ArgumentNullException("upDownVariables");
            if (downUpVariables == null) throw new ArgumentNullException("downUpVariables");

            DataLinks downLinks = new DataLinks();
            DataLinks upLinks = new DataLinks();

            for (int i = 0; i <= upDownVariables.Count - 1; i++)
            {
                if (upDownVariables[i].Item3)
                {
                    // Both loops register with Downstream, the side of the interface the source
                    // sits on, whatever the data direction.
                    groupInterface.Add(upDownVariables[i].Item1, upDownVariables[i].Item2, source, ParameterPosition.Downstream);
                }
                // The interface-side name goes in the input slot and the source parameter's name
                // in the output slot, so the source feeds the interface. The loop below swaps them
                // for the reverse direction. The link is added even when Item3 is false; in that
                // case no interface parameter is created.
                upLinks.Add(new DataLink(upDownVariables[i].Item2.Type, upDownVariables[i].Item2.Unit, upDownVariables[i].Item1, upDownVariables[i].Item2.Name, upDownVariables[i].Item2.Flow));
            }

            for (int j = 0; j <= downUpVariables.Count - 1; j++)
            {
                if (downUpVariables[j].Item3)
                {
                    groupInterface.Add(downUpVariables[j].Item1, downUpVariables[j].Item2, source, ParameterPosition.Downstream);
                }
                downLinks.Add(new DataLink(downUpVariables[j].Item2.Type, downUpVariables[j].Item2.Unit, downUpVariables[j].Item2.Name, downUpVariables[j].Item1, downUpVariables[j].Item2.Flow));
            }

            // The source is the upstream end here, so upLinks carries the source-to-interface
            // links despite its name.
            model.Links.Add(source, groupInterface, upLinks, downLinks);

            // Cleared only after Links.Add has received them; clearing earlier would hand over
            // empty link sets.
            downLinks.Clear();
            upLinks.Clear();
        }

        /// <summary>
        /// Fills the datalinks of a group interface by an interface
        /// </summary>
        public static void AddLinkToUpInterface(Model model, GroupInterface groupInterface, HydroObject source, List<Tuple<string, Parameter, bool>> upDownVariables, List<Tuple<string, Parameter, bool>> downUpVariables)
        {
            if (model == null) throw new ArgumentNullException("model");
            if (groupInterface == null) throw new ArgumentNullException("groupInterface");
            if (source == null) throw new ArgumentNullException("source");
            if (upDownVariables == null) throw new ArgumentNullException("upDownVariables");
            if (downUpVariables == null) throw new ArgumentNullException("downUpVariables");

            DataLinks downLinks = new DataLinks();
            DataLinks upLinks = new DataLinks();

            for (int i = 0; i <= upDownVariables.Count - 1; i++)
            {
                if (upDownVariables[i].Item3)
                {
                    // Both loops register with Upstream, the side the source sits on.
                    groupInterface.Add(upDownVariables[i].Item1, upDownVariables[i].Item2, source, ParameterPosition.Upstream);
                }
                downLinks.Add(new DataLink(upDownVariables[i].Item2.Type, upDownVariables[i].Item2.Unit, upDownVariables[i].Item2.Name, upDownVariables[i].Item1, upDownVariables[i].Item2.Flow));
            }

            for (int j = 0; j <= downUpVariables.Count - 1; j++)
            {
                if (downUpVariables[j].Item3)
                {
                    groupInterface.Add(downUpVariables[j].Item1, downUpVariables[j].Item2, source, ParameterPosition.Upstream);
                }
                upLinks.Add(new DataLink(downUpVariables[j].Item2.Type, downUpVariables[j].Item2.Unit, downUpVariables[j].Item1, downUpVariables[j].Item2.Name, downUpVariables[j].Item2.Flow));
            }

            // Here the interface is the upstream end, and downLinks carries the
            // interface-to-source links, mirroring AddLinkToDownInterface.
            model.Links.Add(groupInterface, source, downLinks, upLinks);

            downLinks.Clear();
            upLinks.Clear();
        }

        /// <summary>
        /// Gets all available upstream links between two transfer objects.
        /// </summary>
        /// <param name="upObject"> Upstream model </param>
        /// <param name="downObject"> Downstream model </param>
        /// <returns>Compatible datalinks</returns>
        public static DataLinks GetUpDownDataLinks(HydroObject upObject, HydroObject downObject)
        {
            if (upObject == null) throw new ArgumentNullException("upObject");
            if (downObject == null) throw new ArgumentNullException("downObject");

            // Returns null, not an empty set, when both ends are the same object. An empty
            // DataLinks means no compatible pair was found.
            if (upObject != downObject)
            {
                DataLinks dataLinks = new DataLinks();

                // Candidates are every input of the downstream object facing Upstream or
                // EveryWhere, paired with every output of the upstream object facing Downstream or
                // EveryWhere. A pair links when the types are equal or exactly one side is
                // Unknown. The link takes the known side's type and unit: a Flow input against an
                // Unknown output gives a Flow link with the input's unit. Two different known
                // types never link.
                Parameters downObjectInputs = downObject.Inputs.GetByPosition(ParameterPosition.Upstream, ParameterPosition.EveryWhere);
                Parameters upObjectOutputs = upObject.Outputs.GetByPosition(ParameterPosition.Downstream, ParameterPosition.EveryWhere);

                if (downObjectInputs.Any() && upObjectOutputs.Any())
                {
                    foreach (Parameter input in downObjectInputs)
                    {
                        foreach (Parameter output in upObjectOutputs)
                        {
                            // Both-Unknown must be tested before the equality check below, which
                            // would otherwise accept it.
                            if (output.Type == CategoryEnum.Undefined && input.Type == CategoryEnum.Undefined)
                            {
                                //if both sides are unknown then there is no link possible due to unit system unknown incompatibility
                            }
                            else
                            {
                                if (input.Type == output.Type || output.Type == CategoryEnum.Undefined)
                                {
                                    dataLinks.Add(input.Type, input.Unit, input.Name, output.Name, input.Flow);
                                }
                                else
                                {
                                    if (input.Type == CategoryEnum.Undefined)
                                    {
                                        dataLinks.Add(output.Type, output.Unit, input.Name, output.Name, input.Flow);
                                    }
                                }
                            }
                        }
                    }
                }

                return dataLinks;
            }

            return null;
        }

        /// <summary>
        /// Gets all available downstream links between two transfer objects.
        /// </summary>
        /// <param name="upObject"> Upstream model </param>
        /// <param name="downObject"> Downstream model </param>
        /// <returns>Compatible datalinks</returns>
        public static DataLinks GetDownUpDataLinks(HydroObject upObject, HydroObject downObject)
        {
            if (upObject == null) throw new ArgumentNullException("upObject");
            if (downObject == null) throw new ArgumentNullException("downObject");

            // Returns null for a self-link, and an empty set when nothing matches.
            if (upObject != downObject)
            {
                DataLinks dataLinks = new DataLinks();

                // Only inputs placed strictly Downstream take part here, while the outputs may be
                // Upstream or EveryWhere.
                Parameters upObjectInputs = upObject.Inputs.GetByPosition(ParameterPosition.Downstream);
                Parameters downObjectOutputs = downObject.Outputs.GetByPosition(ParameterPosition.Upstream, ParameterPosition.EveryWhere);

                if (upObjectInputs.Any() && downObjectOutputs.Any())
                {
                    foreach (Parameter input in upObjectInputs)
                    {
                        foreach (Parameter output in downObjectOutputs)
                        {
                            // There is no both-Unknown exclusion in this direction, so two Unknown
                            // parameters match here and give an Unknown-typed link.
                            if (input.Type == output.Type || output.Type == CategoryEnum.Undefined)
                            {
                                dataLinks.Add(input.Type, input.Unit, input.Name, output.Name, input.Flow);
                            }
                            else
                            {
                                if (input.Type == CategoryEnum.Undefined)
                                {
                                    dataLinks.Add(output.Type, output.Unit, input.Name, output.Name, input.Flow);
                                }
                            }
                        }
                    }
                }

                return dataLinks;
            }

            return null;
        }

        /// <summary>
        /// Adds a transition between two states.
        /// </summary>
        /// <param name="regulation">Regulation model who stores the transition.</param>
        /// <param name="startState">Starting state of the transition.</param>
        /// <param name="endState">Ending state of the transition.</param>
        public static void AddTransition(Regulation regulation, State startState, State endState)
        {
            if (regulation == null) throw new ArgumentNullException("regulation");

            // Only the regulation is checked; the states are passed on as given.
            regulation.Transitions.Add(startState, endState);
        }

        /// <summary>
        /// Deletes a selected model from the list of HydroObjects of the given model.
        /// </summary>
        public void DeleteSelectedObjects(Model model)
        {
            if (model == null) throw new ArgumentNullException("model");
            // Fails before anything is removed when no project is active.
            if (activeProject == null) throw new InvalidOperationException("RSM project not defined");

            // ToList takes snapshots, so the removals below never alter a sequence that is still
            // being enumerated.
            List<HydroObject> objectsToDelete = model.Objects.Where(x => x.Selected).ToList();
            List<State> statesToDelete = new List<State>();
            List<Sensor> sensorsToUpdate = new List<Sensor>();
            // Only links that are themselves selected are removed. Links touching a deleted object
            // are not gathered here.
            List<Link> linksToDelete = model.Links.Where(link => link.Selected).ToList();


            foreach (HydroObject obj in objectsToDelete)
            {
                // If state, add it to states list
                State state = obj as State;
                if (state != null)
                {
                    statesToDelete.Add(state);
                }

                // If sensor, add it to sensors list
                Sensor sensor = obj as Sensor;
                if (sensor != null)
                {
                    sensorsToUpdate.Add(sensor);
                }

                // If model, add all the sensors of the active project to sensors list
                Model mod = obj as Model;
                if (mod != null)
                {
                    sensorsToUpdate.AddRange(FindObjectsOfType<Sensor>());
                }
            }

            // Delete all the links from object
            model.Links.Remove(linksToDelete);

            // Update transitions that use states removed from sensor
            foreach (Sensor sensor in sensorsToUpdate) UpdateTransition(model, sensor);

            //Remove the states
            Regulation reg = model as Regulation;
            // States have their own list only on a Regulation. In other models they leave solely
            // through model.Objects.
            if (reg != null)
            {
                reg.States.Remove(statesToDelete);
            }

            model.Objects.Remove(objectsToDelete);
            RemoveDeletedObjectsFromPlanners();
            ResetDataSources();
        }

        /// <summary>
        /// Deletes a selected transition from a regulation model list of transitions.
        /// </summary>
        public static void DeleteSelectedTransitions(Regulation regulation)
        {
            if (regulation == null) throw new ArgumentNullException("regulation");
            
            // Snapshot first, so removal does not change the sequence being filtered.
            List<Transition> transitionsToDelete = regulation.Transitions.Where(transition => transition.Selected).ToList();

            regulation.Transitions.Remove(transitionsToDelete);
        }

        /// <summary>
        /// To apply a new parameter value on several HydroObjects.
        /// </summary>
        /// <param name="objects">List of models concerned.</param>
        /// <param name="newValue">New value which will replace the old one.</param>
        /// <param name="parameterIndex">Position of parameter in the parameters list of each object.</param>
        public static void ApplyParameterValue(List<HydroObject> objects, double newValue, int parameterIndex)
        {
            if (objects == null) throw new ArgumentNullException("objects");

            // The same index is used for every object, so all of them must hold the parameter at
            // that position. Nothing is rolled back: if one object throws, the earlier ones keep
            // the new value.
            foreach (HydroObject obj in objects)
            {
                obj.Parameters[parameterIndex].Value = newValue;
            }
        }

        /// <summary>
        /// To apply a new parameter's custom value on several HydroObjects.
        /// </summary>
        /// <param name="objects">List of models concerned.</param>
        /// <param name="newCustomValue">New custom value which will replace the old one.</param>
        /// <param name="parameterIndex">Position of parameter in the parameters list of each object.</param>
        public static void ApplyParameterCustomValue(List<HydroObject> objects, double newCustomValue, int parameterIndex)
        {
            if (objects == null) throw new ArgumentNullException("objects");

            // Same index rule and no rollback as ApplyParameterValue.
            foreach (HydroObject obj in objects)
            {
                obj.Parameters[parameterIndex].CustomValue = newCustomValue;
            }
        }

        /// <summary>
        /// To apply a new initial condition value on several HydroObjects.
        /// </summary>
        /// <param name="objects">List of models concerned.</param>
        /// <param name="newValue">New value which will replace the old one.</param>
        /// <param name="parameterIndex">Position of parameter in the IC list of each object.</param>
        public static void ApplyInitialConditionValue(List<HydroObject> objects, double newValue, int parameterIndex)
        {
            if (objects == null) throw new ArgumentNullException("objects");

            // Indexes InitialStates, not Parameters; every object must list the condition at the
            // same position.
            foreach (HydroObject obj in objects)
            {
                obj.InitialStates[parameterIndex].Value = newValue;
            }
        }

        /// <summary>
        /// To apply a new initial condition's custom value on several HydroObjects.
        /// </summary>
        /// <param name="objects">List of models concerned.</param>
        /// <param name="newCustomValue">New custom value which will replace the old one.</param>
        /// <param name="parameterIndex">Position of parameter in the IC list of each object.</param>
        public static void ApplyInitialConditionCustomValue(List<HydroObject> objects, double newCustomValue, int parameterIndex)
        {
            if (objects == null) throw new ArgumentNullException("objects");

            // Same index rule and no rollback as ApplyInitialConditionValue.
            foreach (HydroObject obj in objects)
            {
                obj.InitialStates[parameterIndex].CustomValue = newCustomValue;
            }
        }

        /// <summary>
        /// To apply a new zone on several HydroObjects.
        /// </summary>
        /// <param name="objects">List of models concerned.</param>
        /// <param name="newZone">New value which will replace the old one.</param>
        public static void ApplyZoneChange(List<HydroObject> objects, string newZone)
        {
            if (objects == null) throw new ArgumentNullException("objects");

            foreach (HydroObject obj in objects)
            {
                // A null newZone is written as is.
                obj.Zone = newZone;
            }
        }

        /// <summary>
        /// To reset a sensor or a catchment identifier to null.
        /// </summary>
        /// <param name="hydroObject">Object with identifier to reset.</param>
        public static void ClearDatabaseIdentifier(HydroObjectWithSensor hydroObject)
        {
            if (hydroObject == null) throw new ArgumentNullException("hydroObject");

            // The sensor name and the resolved station sensor are cleared together, so neither is
            // left pointing at the old link.
            hydroObject.SensorName = null;
            hydroObject.StationSensor = null;
        }

        /// <summary>
        /// To reset a variable of a sensor or a catchment.
        /// </summary>
        /// <param name="hydroObject">Object with variable to reset.</param>
        public static void ResetVariable(IHydroObjectWithVariable hydroObject)
        {
            if (hydroObject == null) throw new ArgumentNullException("hydroObject");

            hydroObject.ResetVariable();
        }

        /// <summary>
        /// Looks in the ActiveProject's model for an HydroObject with a specific Guid, returns null if not found.
        /// </summary>
        public HydroObject Find(Guid guid)
        {
            // Null either when no project is active or when nothing has that Guid.
            return activeProject?.Model.Objects.Find(guid);
        }

        /// <summary>
        /// Looks in the ActiveProject's model for the HydroObjects whose name contains a specific text.
        /// </summary>
        public IEnumerable<HydroObject> FindObjectsByNamePart(string description)
        {
            // The null check applies even when no project is active.
            if (description == null) throw new ArgumentNullException("description");
            return activeProject == null ? Enumerable.Empty<HydroObject>() : activeProject.Model.Objects.FindByNamePart(description);
        }

        /// <summary>
        /// Looks in the ActiveProject's model for an HydroObject with a specific type.
        /// </summary>
        public IEnumerable<HydroObject> FindObjectsByType(ObjectsType type)
        {
            return activeProject == null ? Enumerable.Empty<HydroObject>() : activeProject.Model.Objects.FindByType(type);
        }

        /// <summary>
        /// Looks for a specific type in the active project's model.
        /// </summary>
        /// <typeparam name="TResult">The type to search for.</typeparam>
        public IEnumerable<TResult> FindObjectsOfType<TResult>()
        {
            // With no project, this and the other finders return an empty sequence rather than
            // throwing.
            return activeProject == null ? Enumerable.Empty<TResult>() : activeProject.Model.Objects.AllChildrenOfType<TResult>();
        }

        /// <summary>
        /// Checks if the given HydroObject is valid.
        /// </summary>
        /// <param name="hydroObject">HO to check.</param>
        public void CheckObjectValidity(HydroObject hydroObject)
        {
            // solver is supposed to throw an exception in case of an issue
            activeProject?.Solver.CheckObjectValidity(hydroObject);
        }

        /// <summary>
        /// Sets the initial conditions of the active project's model.
        /// </summary>
        /// <param name="initializationDate">Date of initialization.</param>
        public void SetInitialConditions(DateTime initializationDate)
        {
            // solver is supposed to throw an exception in case of an issue
            activeProject?.Solver.SetInitialConditions(activeProject.Model, initializationDate);
        }

        /// <summary>
        /// Checks if the connection between all the HydroObjects is valid.
        /// </summary>
        public void CheckModelValidity()
        {
            // solver is supposed to throw an exception in case of an issue
            activeProject?.Solver.CheckValidity(activeProject.Model);
        }

        /// <summary>
        /// Retrieves the validity of the active project's model as a message.
        /// </summary>
        public string GetModelValidity()
        {
            // Null when no project is active.
            return activeProject?.Solver.GetModelValidity(activeProject.Model);
        }

        /// <summary>
        /// Solves the equations and launches the computation.
        /// </summary>
        public void StartSimulation()
        {
            // solver may throw an exception
            activeProject?.Solver.Solve(activeProject.Model);
        }

        /// <summary>
        /// Stops the calculation of results.
        /// </summary>
        public void StopSimulation()
        {
            if (activeProject != null)
            {
                // Only sets the flag. With no project there is nothing to stop.
                activeProject.Solver.StopCompute = true;
            }
        }

        /// <summary>
        /// Retrieves the result of the calculation of the connection validity between the nodes of the active project's model as a message.
        /// </summary>
        public string GetResultValidity()
        {
            return activeProject?.Solver.GetResultValidity(activeProject.Model);
        }

        
        /// <summary>
        /// Loads all the sensors of a specific category for a datasource
        /// </summary>
        public IEnumerable<StationSensor> GetSensorsFromDataSource(string strDataSource, CategoryEnum category)
        {
            DataSource source = activeProject.Solver.FindDataSource(strDataSource);
            // A missing data source or dataset gives an empty list rather than null.
            if (source == null) return new List<StationSensor>();

            RSMinerve.DB.Dataset dataset = source.Dataset;
            if (dataset == null) return new List<StationSensor>();

            // Unknown acts as a wildcard and returns every sensor of every station. The query is
            // deferred, so dataset.Stations is read when the result is enumerated, not when this
            // method returns.
            return category == CategoryEnum.Undefined ? dataset.Stations.SelectMany(station => station.Sensors, (station, sensor) => new StationSensor(station, sensor)) : dataset.Stations.SelectMany(station => station.Sensors, (station, sensor) => new { station, sensor }).Where(a => a.sensor.Category == category).Select(a => new StationSensor(a.station, a.sensor));
        }

        /// <summary>
        /// Returns the datasource of a model
        /// </summary>
        public DataSource GetDataSource(IHydroObjectWithDatabase hydroObject)
        {
            if (hydroObject == null) throw new ArgumentNullException("hydroObject");
            // Data sources are named after the object type, so all objects of one type share one
            // source. The cast throws InvalidCastException when the argument is not a HydroObject.
            return activeProject.Solver.FindDataSource(((HydroObject)hydroObject).Type.ToString());
        }

        /// <summary>
        /// Links the datasource to a model related to a database
        /// </summary>
        private bool AddDataSource(HydroObject hydroObject)
        {
            if (!(hydroObject is IHydroObjectWithDatabase)) return false;

            string dataSourceName = hydroObject.Type.ToString();
            // The name list stops a type from being registered twice. False means nothing was
            // added: either the object has no database or its type is already registered.
            if (activeProject.DataSourcesString.Contains(dataSourceName)) return false;

            activeProject.DataSourcesString.Add(dataSourceName);
            activeProject.Solver.FindOrCreateDataSource(dataSourceName);
            return true;
        }

        /// <summary>
        /// Exports the ICs of all HydroObjects, depending on the filename extension (txt or excel)
        /// </summary>
        public void ExportInitialConditions(Model model, string filename)
        {
            if (model == null) throw new ArgumentNullException("model");

            // An empty name returns without writing anything. The test is exact, so
            // whitespace-only names go on to the export.
            if (filename == string.Empty)
            {
                return;
            }

            // The extension test is exact and case-sensitive: ".XLSX" or any other extension is
            // written as text.
            if (Path.GetExtension(filename) == ".xlsx")
            {
                ExportParametersToExcel(model, ParameterCategoryEnum.InitialConditions, filename);
            }
            else
            {
                ExportICToTxt(model, filename);
            }
        }

        
        /// <summary>
        /// Exports the RS Parameters of all HydroObjects, depending on the filename extension (txt or excel)
        /// </summary>
        public void ExportParameters(Model model, string filename)
        {
            if (model == null) throw new ArgumentNullException("model");

            if (filename == string.Empty)
            {
                return;
            }

            if (Path.GetExtension(filename) == ".xlsx")
            {
                ExportParametersToExcel(model,  ParameterCategoryEnum.Parameters, filename);
            }
            else
            {
                ExportParametersToTxt(model, filename);
            }
        }

        /// <summary>
        /// Imports the ICs of the HydroObjects of the model, depending on the filename extension (txt or excel)
        /// </summary>
        public static string ImportInitialConditions(Model model, string filename)
        {
            if (model == null) throw new ArgumentNullException("model");

            string extension = Path.GetExtension(filename);
            // Uses the same exact ".xlsx" test as the exports; any other extension, or none, is
            // read as text.
            var result = extension == ".xlsx" ? ImportICFromExcel(model, filename) : ImportICFromTxt(model, filename);
            switch (result)
            {
                case ImportResultEnum.None:
                    return "No IC have been imported.";
                case ImportResultEnum.Complete:
                    return "All objects' IC have been imported and the RS Model has been updated.";
                case ImportResultEnum.CompleteWithUnusedData:
                    return "All objects' IC of the RS Model have been updated. However, some objects in the IC file were not found in the RS Model.";
                case ImportResultEnum.Incomplete:
                    return
                        "Some objects' IC of the RS Model have been updated. The remaining objects of the RS Model were not found in the IC file.";
                case ImportResultEnum.IncompleteWithUnusedData:
                    return
                        "Some objects' IC of the RS Model have been updated. The remaining objects of the RS Model were not found in the IC file and some objects in the IC file were not found in the RS Model.";
                case ImportResultEnum.NoMatch:
                    return "No IC have been imported. The objects in the IC file do not correspond to the objects in the RS Model.";
                // Any result without a message here gives null.
                default:
                    return null;
            }
        }
        
        /// <summary>
        /// Imports the parameters of the HydroObjects of the model, depending on the filename extension (txt or excel)
        /// </summary>
        public static string ImportParameters(Model model, string filename)
        {
            if (model == null) throw new ArgumentNullException("model");

            string extension = Path.GetExtension(filename);
            var result = extension == ".xlsx" ? ImportParametersFromExcel(model, filename) : ImportParametersFromTxt(model, filename);
            switch (result)
            {
                case ImportResultEnum.None:
                    return "No parameters have been imported.";
                case ImportResultEnum.Complete:
                    return "All objects' parameters have been imported and the RS Model has been updated.";
                case ImportResultEnum.CompleteWithUnusedData:
                    return "All objects' parameters of the RS Model have been updated. However, some objects in the parameters file were not found in the RS Model.";
                case ImportResultEnum.Incomplete:
                    return
                        "Some objects' parameters of the RS Model have been updated. The remaining objects of the RS Model were not found in the parameters file.";
                case ImportResultEnum.IncompleteWithUnusedData:
                    return
                        "Some objects' parameters of the RS Model have been updated. The remaining objects of the RS Model were not found in the parameters file and some objects in the parameters file were not found in the RS Model.";
                case ImportResultEnum.NoMatch:
                    return "No parameters have been imported. The objects in the parameters file do not correspond to the objects in the RS Model.";
                default:
                    return null;
            }
        }

        /// <summary>
        /// Get the initial time of the given IC file
        /// </summary>
        public static DateTime? GetDateOfInitialConditions(string filename)
        {
            string extension = Path.GetExtension(filename);

            //an IC file in excel format has no initialization date
            if (extension == ".xlsx")
            {
                // Throws rather than returning null, so callers must check the format first.
                throw new InvalidOperationException(".xlsx IC file does not have an initialization date.");
            }

            //if it's in txt, read the first lines until the defined line
            using (var file = new StreamReader(new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read)))
            {
                string line;

                // Reading stops after a line equal to exactly "OBJECTS", or at end of stream. A
                // Time: line after OBJECTS is never seen, and none before it gives null.
                do
                {
                    line = file.ReadLine();
                    // In a do-while, continue jumps to the loop test, so blank lines still stop at
                    // end of stream. An empty file returns null.
                    if (string.IsNullOrWhiteSpace(line)) continue;
                            

                    string[] separator = { " " };
                    string[] curLine = line.Split(separator, StringSplitOptions.RemoveEmptyEntries);
                        

                    try
                    {
                        // The second and third space-separated tokens, date then time, are joined
                        // and parsed with the current culture. A Time: line with too few tokens or
                        // an unparsable value ends in the InvalidOperationException below; later
                        // lines are not tried.
                        if (curLine[0] == "Time:") return Convert.ToDateTime(curLine[1] + " " + curLine[2]);
                    }
                    catch (Exception)
                    {
                        throw new InvalidOperationException("The IC file does not have an initialization date.");
                    }

                } while ((line != "OBJECTS") && !file.EndOfStream);
            }

            return null;
        }

        public void SetConversions(ObjectsType? type)
        {
            ConversionModel.SetConversions(type);
        }

        public void ApplyConversion(List<HydroObject> hydroObjects, ObjectsType targetType)
        {
            // Only the selected objects of the given list are converted.
            List<HydroObject> selectedHydroObjects = hydroObjects.Where(ho => ho.Selected).ToList();
            ConversionModel.Convert(selectedHydroObjects, targetType); 
        }
    }
}
