/*
 * Connects a group model to its contents. Each parameter passed through the group is kept twice:
 * once on the interface with the inverted position, and once on the ParentModel. Inner objects
 * read group inputs from the interface's outputs, and the group exposes the interface's inputs as
 * its own outputs. Add creates these pairs, ParameterNameChanged and ClearParameter keep both
 * sides in step, and ClearParameter also drops links in the enclosing model that carry the
 * parameter. GiveOutput uses a value set on a ParentModel input first, otherwise it sums what
 * linked objects give.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using RSMinerve.Base;

namespace RSMinerve.RS.HydroObjects.Base
{
    public class GroupInterface : HydroObject
    {

        public GroupInterface()
            : base(ObjectsType.GroupInterface)
        {
            Inputs.MustBeCreated = true;
            Inputs.MustBeSaved = true;
            Outputs.MustBeCreated = true;
            Outputs.MustBeSaved = true;
        }


        /// <summary>
        /// Copies the parameter under the new name, so the caller's parameter keeps its own name.
        /// Whether it becomes a group input or a group output follows from source.IsInput on the
        /// original parameter.
        /// </summary>
        internal void Add(string name, Parameter parameter, HydroObject source, ParameterPosition position)
        {
            Parameter parameterInterface = new Parameter();
            parameterInterface.CopyFrom(parameter);
            parameterInterface.Name = name;
            Add(parameterInterface, source.IsInput(parameter), position);
        }

        /// <summary>
        /// Builds two separate copies. For a parent input, the parent gets it as an input at
        /// position, and the interface gets it as an output at the inverted position so objects
        /// inside can take it; otherwise the interface gets an input and the parent an output.
        /// ParentModel must be set before this is called.
        /// </summary>
        internal void Add(Parameter parameter, bool isParentInput, ParameterPosition position)
        {
            Parameter parameterInterface = new Parameter();
            parameterInterface.CopyFrom(parameter);
            parameterInterface.Position = Parameter.InvertPosition(position);
            Parameter parameterParent = new Parameter();
            parameterParent.CopyFrom(parameter);
            parameterParent.Position = position;
            if (isParentInput)
            {
                Outputs.Add(parameterInterface);
                ParentModel.Inputs.Add(parameterParent);
            }
            else
            {
                Inputs.Add(parameterInterface);
                ParentModel.Outputs.Add(parameterParent);
            }
        }

        /// <summary>
        /// Removes every parameter with this name from both sides of the interface.
        /// </summary>
        internal void ClearParameter(Parameter parameter)
        {
            // Each loop runs backwards, so removing the element at i leaves the indices still to
            // visit unchanged.
            for (var i = Inputs.Count - 1; 0 <= i; i += -1)
            {
                if (parameter.Name == Inputs.ElementAt(i).Name) Inputs.Remove(Inputs.ElementAt(i));
            }
            for (var i = Outputs.Count - 1; 0 <= i; i += -1)
            {
                if (parameter.Name == Outputs.ElementAt(i).Name) Outputs.Remove(Outputs.ElementAt(i));
            }
            
            for (var i = ParentModel.Inputs.Count - 1; 0 <= i; i += -1)
            {
                if (parameter.Name == ParentModel.Inputs.ElementAt(i).Name)
                {
                    ParentModel.Inputs.Remove(ParentModel.Inputs.ElementAt(i));
                    // Links to the group are held by the model that contains it, so they are
                    // searched only when the group itself has a parent.
                    if (ParentModel.ParentModel != null) 
                        for (int j = ParentModel.ParentModel.Links.Count() - 1; 0 <= j; j += -1)
                        {
                            // Only links with the group at either end are checked.
                            if (ParentModel.ParentModel.Links.ElementAt(j).DownObject == ParentModel ||
                                ParentModel.ParentModel.Links.ElementAt(j).UpObject == ParentModel)
                            {
                                bool remove = false;
                                // Matching is by whole name. Any data link whose source or target
                                // name is the parameter name marks the whole link for removal,
                                // along with its other data links.
                                foreach (var dataLink in ParentModel.ParentModel.Links.ElementAt(j).DownUpDataLinks)
                                {
                                    if (dataLink.TargetName == parameter.Name || dataLink.SourceName == parameter.Name) remove = true;
                                }
                                foreach (var dataLink in ParentModel.ParentModel.Links.ElementAt(j).UpDownDataLinks)
                                {
                                    if (dataLink.TargetName == parameter.Name || dataLink.SourceName == parameter.Name) remove = true;
                                    
                                }
                                // Removing at j is harmless for the loop because j counts down.
                                if(remove) ParentModel.ParentModel.Links.Remove(ParentModel.ParentModel.Links.ElementAt(j));
                            }
                        }
                    
                }
            }
            // Same link cleanup, for a parameter the group exposes as an output.
            for (var i = ParentModel.Outputs.Count - 1; 0 <= i; i += -1)
            {
                if (parameter.Name == ParentModel.Outputs.ElementAt(i).Name)
                {
                    ParentModel.Outputs.Remove(ParentModel.Outputs.ElementAt(i));
                    if (ParentModel.ParentModel != null)
                        for (int j = ParentModel.ParentModel.Links.Count() - 1; 0 <= j; j += -1)
                        {
                            if (ParentModel.ParentModel.Links.ElementAt(j).DownObject == ParentModel ||
                                ParentModel.ParentModel.Links.ElementAt(j).UpObject == ParentModel)
                            {
                                bool remove = false;
                                foreach (var dataLink in ParentModel.ParentModel.Links.ElementAt(j).DownUpDataLinks)
                                {
                                    if (dataLink.TargetName == parameter.Name || dataLink.SourceName == parameter.Name) remove = true;
                                }
                                foreach (var dataLink in ParentModel.ParentModel.Links.ElementAt(j).UpDownDataLinks)
                                {
                                    if (dataLink.TargetName == parameter.Name || dataLink.SourceName == parameter.Name) remove = true;

                                }
                                if (remove) ParentModel.ParentModel.Links.Remove(ParentModel.ParentModel.Links.ElementAt(j));
                            }
                        }

                }
            }
        }

        /// <summary>
        /// Clears each interface parameter whose name is neither source nor target of any data link
        /// on any up or down link. Because All is true on an empty set, an interface with no links
        /// loses all its parameters.
        /// </summary>
        internal void ValidateDataLink()
        {
            List<Parameter> parameters = new List<Parameter>();
            parameters.AddRange(Outputs);
            parameters.AddRange(Inputs);

            var wrongparameters = parameters.Where(parameter =>
                DownLinks.All(l => l.UpDownDataLinks.All(dl => dl.SourceName != parameter.Name & dl.TargetName != parameter.Name) &&
                                l.DownUpDataLinks.All(dl => dl.SourceName != parameter.Name & dl.TargetName != parameter.Name)) &&
                UpLinks.All(l => l.UpDownDataLinks.All(dl => dl.SourceName != parameter.Name & dl.TargetName != parameter.Name) && 
                                l.DownUpDataLinks.All(dl => dl.SourceName != parameter.Name & dl.TargetName != parameter.Name)))
                                .ToList();

            // The ToList above fixes the set before ClearParameter edits Inputs and Outputs, which
            // the lazy query would otherwise still be reading.
            foreach (var parameter in wrongparameters)
            {
                ClearParameter(parameter);
            }
        }

        /// <summary>
        /// Empties the parameters of both the group and the interface; links are left as they are.
        /// </summary>
        internal void Clear()
        {
            ParentModel.Inputs.Clear();
            ParentModel.Outputs.Clear();
            Inputs.Clear();
            Outputs.Clear();
        }

        /// <summary>
        /// Applies the rename to all four collections so the paired copies keep matching names,
        /// which ClearParameter and the data link lookups depend on.
        /// </summary>
        internal void ParameterNameChanged(string oldName, string newName)
        {
            foreach (var param in Inputs)
            {
                // Renaming is by whole name. Renaming "Q" to "R" leaves "Qin" as it is.
                if (param.Name == oldName) param.Name = newName;
            }
            foreach (var param in Outputs)
            {
                if (param.Name == oldName) param.Name = newName;
            }

            foreach (var param in ParentModel.Inputs)
            {
                if (param.Name == oldName) param.Name = newName;
            }

            foreach (var param in ParentModel.Outputs)
            {
                if (param.Name == oldName) param.Name = newName;
            }
        }

        internal override void ComputeOutput()
        {
            //Main function doesn't need to be here, useless
        }

        internal override void GetInputs()
        {
            //Main function doesn't need to be here, useless
        }

        internal override double GiveOutput(string name, UnitEnum unit)
        {
            // A value held by a group input of that name takes precedence over any linked object.
            if(ParentModel.Inputs.Exists(name))
                return ParentModel.Inputs.Find(name).Value;

            // Only the first input is looked at, since both branches return. Its Position alone
            // picks the direction, and an interface with no inputs gives 0.
            foreach (var parameter in Inputs)
            {
                // Values from every data link targeting name are added, e.g. two upstream links
                // feeding 3 and 4 to the same target give 7.
                if (parameter.Position == ParameterPosition.Upstream)
                {
                    // we give the information that we can give from the model we're connected to on the upside
                    return UpLinks.Sum(link =>
                        link.UpDownDataLinks.Where(datalink =>
                            datalink.TargetName == name).Sum(datalink => link.UpObject.GiveOutput(datalink.SourceName, unit)));
                }
                // we will give the information that we can give from the outside model
                return DownLinks.Sum(link =>
                    link.DownUpDataLinks.Where(datalink =>
                        datalink.TargetName == name).Sum(datalink => link.DownObject.GiveOutput(datalink.SourceName, unit)));
            }

            return 0;
        }

        /// <summary>
        /// Same lookup as GiveOutput above, narrowed to links whose far object is hydroObject.
        /// SelectMany pairs each link with its data links so the link's object can be asked for the
        /// source value.
        /// </summary>
        internal double GiveOutput(string name, UnitEnum unit, HydroObject hydroObject)
        {
            if (ParentModel.Inputs.Exists(name))
                return ParentModel.Inputs.Find(name).Value;

            foreach (var parameter in Inputs)
            {
                if (parameter.Position == ParameterPosition.Upstream)
                {
                    // we give the information that we can give from the model we're connected to on the upside
                    return UpLinks.Where(l => l.UpObject == hydroObject).SelectMany(link => link.UpDownDataLinks, (link, datalink) => new { link, datalink })
                                .Where(a => a.datalink.TargetName == name).Sum(a => a.link.UpObject.GiveOutput(a.datalink.SourceName, unit));
                }
                // we will give the information that we can give from the outside model
                return DownLinks.Where(l => l.DownObject == hydroObject).SelectMany(link => link.DownUpDataLinks, (link, datalink) => new { link, datalink })
                            .Where(a => a.datalink.TargetName == name).Sum(a => a.link.DownObject.GiveOutput(a.datalink.SourceName, unit));
            }

            return 0;
        }

        [Obsolete("Read(StreamReader sr) is obsolete, please use Read(XmlReader xmlReader) instead.")]
        internal override void Read(StreamReader sr)
        {

            List<Tuple <bool, Parameter>> interfaceParameters = new List<Tuple<bool, Parameter>>();

            // Reading begins at the version line; the type-name line that Write puts first is not
            // read here.
            var version = RSApplication.DoubleFromInvariantString(sr.ReadLine());

            // Skips the flag that Write puts after the version.
            sr.ReadLine();
            
            if (version > 1.001)
            {
                // lc counts the flag and name pairs that follow. Write lists outputs with true and
                // inputs with false.
                var lc = Convert.ToInt32(sr.ReadLine());
                if (lc > 0)
                {
                    for (var i = 0; i <= lc - 1; i++)
                    {
                        bool isInput = Convert.ToBoolean(sr.ReadLine());
                        Parameter parameter = new Parameter();
                        parameter.Name = sr.ReadLine();
                        interfaceParameters.Add(new Tuple<bool, Parameter>(isInput, parameter));
                    }

                }
            }
            // base.Read loads Inputs and Outputs; the names read above then act as a filter on
            // them.
            base.Read(sr);

            // An output survives only if named in a pair flagged true, an input only if named in
            // one flagged false; pairs (true, "Qout") and (false, "Qin") keep just output Qout and
            // input Qin. For version 1.001 or lower no pairs are read, so everything base.Read
            // loaded is removed.
            var removeOutputs = Outputs.Where(output => interfaceParameters.Where(ip => ip.Item1).All(ip => ip.Item2.Name != output.Name)).ToList();

            foreach (var output in removeOutputs)
            {
                Outputs.Remove(output);
            }

            var removeInputs = Inputs.Where(input => interfaceParameters.Where(ip => !ip.Item1).All(ip => ip.Item2.Name != input.Name)).ToList();

            foreach (var input in removeInputs)
            {
                Inputs.Remove(input);
            }
        }

        [Obsolete("Write(StreamWriter sw) is obsolete, please use Write(XmlWriter xmlWriter) instead.")]
        internal override void Write(StreamWriter sw)
        {
            sw.WriteLine("GroupInterface");

            // The version must stay above 1.001 for Read to parse the name list.
            sw.WriteLine("4.001");

            // True when no parameter on either side has Upstream position; Read skips this line.
            sw.WriteLine(Inputs.All(i => i.Position != ParameterPosition.Upstream) && Outputs.All(o => o.Position != ParameterPosition.Upstream));

            sw.WriteLine(Inputs.Count+Outputs.Count);

            foreach (Parameter output in Outputs)
            {
                sw.WriteLine(true);
                sw.WriteLine(output.Name);
            }

            foreach (Parameter input in Inputs)
            {
                sw.WriteLine(false);
                sw.WriteLine(input.Name);
            }

            // Base data follows the name list, in the order Read expects.
            base.Write(sw);

        }
    }
}
