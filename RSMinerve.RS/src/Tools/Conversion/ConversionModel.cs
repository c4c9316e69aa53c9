/*
 * ConversionModel works out which hydro object types a source object may be converted to and keeps
 * the chosen RS.Conversion. It then swaps objects in their parent models for new objects of the
 * target type. SetConversions fills Conversions and sets SelectedConversion, and Convert and its
 * helpers read that selection's input, output, parameter and initial-condition transfers. Each
 * conversion moves the object's up and down links onto the new object, renames or drops their data
 * links, and removes links left with no data links. It then copies mapped parameter and
 * initial-state values by index. ParameterTransfer describes one mapping between a source and a
 * target item.
 */
using Microsoft.Practices.Prism.Mvvm;
using Microsoft.Win32;
using RSMinerve.RS.HydroObjects.Base;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;
using RSMinerve.Base.Converters;

namespace RSMinerve.RS.Tools.Conversion
{
    public class ConversionModel : BindableBase
    {
        public ConversionModel()
        {
            // Only these types are offered as targets, and their order here sets the order of
            // Conversions, so it also decides which conversion SetConversions selects by default.
            ConvertibleObjects = new List<ObjectsType>() { ObjectsType.GR4J, ObjectsType.GSM, ObjectsType.HBV92, ObjectsType.SAC, ObjectsType.SOCONT, ObjectsType.SWMM, ObjectsType.SCS, ObjectsType.LagTime, ObjectsType.Kinematic, ObjectsType.MuskingumCunge, ObjectsType.StVenant };
        }

        public ObservableCollection<RS.Conversion> Conversions { get; } = new ObservableCollection<RS.Conversion>();
        public List<ObjectsType> ConvertibleObjects { get; private set; }
        private RS.Conversion selectedConversion;
        public RS.Conversion SelectedConversion
        {
            get { return selectedConversion; }
            set { SetProperty(ref selectedConversion, value); }
        }



        /// <summary>
        /// type of the source object
        /// </summary>
        public ObjectsType? SourceType { get; set; }

        /// <summary>
        /// A null type leaves Conversions empty and SelectedConversion null. Otherwise a target is
        /// offered only if it differs from the source and both are hydrological models or both are
        /// rivers, so a hydrological model is never offered a river type.
        /// </summary>
        public void SetConversions(ObjectsType? type)
        {
            Conversions.Clear();

            SourceType = type;

            if (type is ObjectsType t)
            {
                var hydrologicalModels = (ObjectsType[])Enum.GetValues(typeof(HydrologicalModels));
                var rivers = (ObjectsType[])Enum.GetValues(typeof(Rivers));

                // One default instance of the source type is shared as the source side of every
                // Conversion added below, and each target gets its own new instance.
                var initialHydroObject = HydroObjectFactory.Create(t);

                foreach (var objectType in ConvertibleObjects)
                {
                    if (
                          (initialHydroObject.Type != objectType)
                          && ((hydrologicalModels.Contains(initialHydroObject.Type) && hydrologicalModels.Contains(objectType))
                          || (rivers.Contains(initialHydroObject.Type) && rivers.Contains(objectType))))
                        Conversions.Add(new RS.Conversion(initialHydroObject, HydroObjectFactory.Create(objectType)));
                }
            }

            // The first candidate becomes the default selection, so the transfers used by Convert
            // change whenever SetConversions runs.
            SelectedConversion = Conversions.Any() ? Conversions.First() : null;
        }


        public void Convert(List<HydroObject> hydroObjects, ObjectsType targetType)
        {
            // ToList runs every conversion, and with it all the link rewiring, right away and
            // before grouping. Each tuple pairs the original object with its replacement.
            var tuples = hydroObjects.Select(ho => new Tuple<HydroObject, HydroObject>(ho, GetConvertedHydroObject(ho, targetType))).ToList();

            var modelDictionnary = new Dictionary<Model, List<Tuple<HydroObject, HydroObject>>>();

            // Pairs are grouped by parent model so that Objects.Replace is called once per model
            // with all of that model's pairs.
            foreach (var item in tuples)
            {
                if (!modelDictionnary.ContainsKey(item.Item1.ParentModel))
                    modelDictionnary.Add(item.Item1.ParentModel, new List<Tuple<HydroObject, HydroObject>>());

                modelDictionnary[item.Item1.ParentModel].Add(item);
            }

            foreach (var md in modelDictionnary)
                md.Key.Objects.Replace(md.Value);
        }

        private HydroObject GetConvertedHydroObject(HydroObject initialHydroObject, ObjectsType targetType)
        {
            var targetHydroObject = CreateHydroObject(initialHydroObject, targetType);
            var initialModel = initialHydroObject.ParentModel;
            List<DataLink> toRemove = new List<DataLink>();
            List<Link> linksToRemove = new List<Link>();

            // update links
            foreach (var upLink in initialHydroObject.UpLinks)
            {
                // data links between upstream and current node
                toRemove.Clear();
                // An up link's UpDownDataLinks flow into this object, so their TargetName is an
                // input name mapped through InputTransfers. Only the first matching transfer that
                // has a TargetIndex is used, and a data link with no such match is dropped.
                foreach (var upDownLink in upLink.UpDownDataLinks)
                {
                    var matches = selectedConversion.InputTransfers.Where(pt => pt.SourceName == upDownLink.TargetName && pt.TargetIndex.HasValue).ToList();
                    if (matches.Any()) upDownLink.TargetName = matches.First().TargetName;
                    else toRemove.Add(upDownLink);
                }
                // Removal waits until the enumeration ends because the collection cannot change
                // while it is being iterated.
                foreach (var dl in toRemove)
                {
                    upLink.UpDownDataLinks.Remove(dl);
                }

                toRemove.Clear();
                // DownUpDataLinks leave this object toward the upstream node, so their SourceName
                // is an output name and is mapped through OutputTransfers.
                foreach (var downUpLink in upLink.DownUpDataLinks)
                {
                    var matches = selectedConversion.OutputTransfers.Where(pt => pt.SourceName == downUpLink.SourceName && pt.TargetIndex.HasValue).ToList();
                    if (matches.Any()) downUpLink.SourceName = matches.First().TargetName;
                    else toRemove.Add(downUpLink);
                }
                foreach (var dl in toRemove)
                {
                    upLink.DownUpDataLinks.Remove(dl);
                }

                upLink.DownObject = targetHydroObject;
                // CreateHydroObject copied the Guid, so GuidDown keeps the same value and links
                // stored by Guid still resolve.
                upLink.GuidDown = targetHydroObject.Guid;
                targetHydroObject.UpLinks.Add(upLink);


                // remove link if no data link
                if (upLink.UpDownDataLinks.Count == 0 && upLink.DownUpDataLinks.Count == 0)
                {
                    // The link is only queued here because the loop is still enumerating
                    // initialHydroObject.UpLinks.
                    linksToRemove.Add(upLink);
                }
            }

            // remove links
            foreach (var l in linksToRemove)
            {
                // DownObject and UpObject already point to the new object, so this detaches the
                // empty link from the neighbour, from the new object and from the model.
                l.UpObject.DownLinks.Remove(l);
                l.DownObject.UpLinks.Remove(l);
                initialModel.Links.Remove(l);
            }

            linksToRemove.Clear();

            // This runs for hydrological model sources with exactly one up link. Each target input
            // whose type is not yet carried by that link but is among the upstream object's output
            // types gets a new data link, named after the input on both ends.
            if (Enum.GetNames(typeof(HydrologicalModels)).ToList().Contains(initialHydroObject.Type.ToString()) && initialHydroObject.UpLinks.Count == 1)
            {
                var hmUpLink = initialHydroObject.UpLinks.First();

                var uddlTypes = hmUpLink.UpDownDataLinks.Select(uddl => uddl.Type).ToList();
                foreach (var dlHM in targetHydroObject.Inputs.ToList())
                {
                    if (!uddlTypes.Contains(dlHM.Type))
                    {
                        var upOutputTypes = hmUpLink.UpObject.Outputs.Select(ppStation => ppStation.Type).ToList();
                        if (upOutputTypes.Contains(dlHM.Type))
                            hmUpLink.UpDownDataLinks.Add(new DataLink(dlHM.Type, dlHM.Unit, dlHM.Name, dlHM.Name, dlHM.Flow));
                    }
                }
            }

            // update links
            foreach (var downLink in initialHydroObject.DownLinks)
            {
                // Down links mirror the up-link case. DownUpDataLinks come into this object, so
                // their TargetName goes through InputTransfers, while UpDownDataLinks leave it, so
                // their SourceName goes through OutputTransfers.
                toRemove.Clear();
                foreach (var downUpDataLink in downLink.DownUpDataLinks)
                {
                    var matches = selectedConversion.InputTransfers.Where(pt => pt.SourceName == downUpDataLink.TargetName && pt.TargetIndex.HasValue).ToList();
                    if (matches.Any()) downUpDataLink.TargetName = matches.First().TargetName;
                    else toRemove.Add(downUpDataLink);
                }
                foreach (var dl in toRemove)
                {
                    downLink.DownUpDataLinks.Remove(dl);
                }

                toRemove.Clear();
                foreach (var upDownLink in downLink.UpDownDataLinks)
                {
                    var matches = selectedConversion.OutputTransfers.Where(pt => pt.SourceName == upDownLink.SourceName && pt.TargetIndex.HasValue).ToList();
                    if (matches.Any()) upDownLink.SourceName = matches.First().TargetName;
                    else toRemove.Add(upDownLink);
                }
                foreach (var dl in toRemove)
                {
                    downLink.UpDownDataLinks.Remove(dl);
                }

                // The new object becomes the upstream end, and its Guid matches the original's.
                downLink.UpObject = targetHydroObject;
                downLink.GuidUp = targetHydroObject.Guid;
                targetHydroObject.DownLinks.Add(downLink);

                // remove link if no data link
                if (downLink.UpDownDataLinks.Count == 0 && downLink.DownUpDataLinks.Count == 0)
                {
                    linksToRemove.Add(downLink);
                }
            }

            // remove links
            foreach (var l in linksToRemove)
            {
                l.UpObject.DownLinks.Remove(l);
                l.DownObject.UpLinks.Remove(l);
                initialModel.Links.Remove(l);
            }


            // Values are copied after rewiring, and targetHydroObject is what Convert hands to
            // Objects.Replace.
            TransferParameterValues(initialHydroObject, targetHydroObject);

            return targetHydroObject;
        }

        /// <summary>
        /// Indices are positions in Parameters and InitialStates. For example, SourceIndex 2 with
        /// TargetIndex 0 copies the source's third value into the target's first. Transfers missing
        /// either index are skipped, so unmapped targets keep the values the factory gave them.
        /// </summary>
        private void TransferParameterValues(HydroObject initialHydroObject, HydroObject newHydroObject)
        {
            foreach (var pt in selectedConversion.ParameterTransfers)
            {
                if (pt.TargetIndex is int targetIndex && pt.SourceIndex is int sourceIndex)
                    newHydroObject.Parameters[targetIndex].Value = initialHydroObject.Parameters[sourceIndex].Value;
            }

            foreach (var pt in selectedConversion.InitialConditionTransfers)
            {
                if (pt.TargetIndex is int targetIndex && pt.SourceIndex is int sourceIndex)
                    newHydroObject.InitialStates[targetIndex].Value = initialHydroObject.InitialStates[sourceIndex].Value;
            }
        }


        /// <summary>
        /// The new object starts from factory defaults, and only identity, placement, zone,
        /// selection and activity flags are carried over.
        /// </summary>
        private HydroObject CreateHydroObject(HydroObject initialHydroObject, ObjectsType targetType)
        {

            var targetHydroObject = HydroObjectFactory.Create(targetType);

            // Wherever the description contains the display text of the source type, that text is
            // swapped for the target type's, and the rest of the description is kept as is.
            targetHydroObject.Description = initialHydroObject.Description.Replace(EnumDescriptionConverter.GetEnumDescription(initialHydroObject.Type), EnumDescriptionConverter.GetEnumDescription(targetHydroObject.Type));
            targetHydroObject.Guid = initialHydroObject.Guid;
            targetHydroObject.IsStateDependent = initialHydroObject.IsStateDependent;
            targetHydroObject.Selected = initialHydroObject.Selected;
            targetHydroObject.X = initialHydroObject.X;
            targetHydroObject.Y = initialHydroObject.Y;
            targetHydroObject.Zone = initialHydroObject.Zone;
            targetHydroObject.IsActive = initialHydroObject.IsActive;

            return targetHydroObject;
        }

    }

    /// <summary>
    /// A null index means the item has no counterpart. Parameter and initial-condition transfers
    /// are applied by index, while data-link transfers are matched by SourceName and use
    /// TargetIndex only to tell whether a mapping exists.
    /// </summary>
    public class ParameterTransfer
    {
        public ParameterTransfer(string description, int? sourceIndex, string sourceName, int? targetIndex, string targetName)
        {
            Description = description;
            SourceIndex = sourceIndex;
            TargetIndex = targetIndex;
            SourceName = sourceName;
            TargetName = targetName;
        }

        public int? SourceIndex { get; private set; }
        public int? TargetIndex { get; private set; }
        public string Description { get; private set; }

        public string SourceName { get; private set; }
        public string TargetName { get; private set; }

    }
}
