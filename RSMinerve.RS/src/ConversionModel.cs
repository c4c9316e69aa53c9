/*
 * Offers conversions of hydro objects from one type to another and carries them out inside a
 * model. SetConversions takes a source type, builds sample objects with HydroObjectFactory and
 * lists one Conversion per allowed target type, selecting the first. Convert then uses the
 * selected conversion to build a replacement for each given object, rewire its links and data
 * links, copy parameter and initial-state values, and swap the replacement into its parent model.
 * A conversion must be selected before Convert runs, because the rewiring reads it directly.
 */
using Microsoft.Practices.Prism.Mvvm;
using RSMinerve.RS.HydroObjects.Base;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace RSMinerve.RS
{
    public class ConversionModel : BindableBase
    {
        #region Fields

        private Conversion selectedConversion;

        #endregion Fields

        #region Constructors

        public ConversionModel()
        {
            Conversions = new ObservableCollection<Conversion>();
            // Only these types are offered, and a conversion is only built between two of them in
            // the same family.
            ConvertibleObjects = new List<ObjectsType>
            {
                ObjectsType.GR4J,
                ObjectsType.GSM,
                ObjectsType.HBV,
                ObjectsType.SAC,
                ObjectsType.SOCONT,
                ObjectsType.SWMM,
                ObjectsType.LagTime,
                ObjectsType.Kinematic,
                ObjectsType.MuskingumCunge,
                ObjectsType.StVenant
            };
        }

        #endregion Constructors

        #region Properties

        public List<ObjectsType> ConvertibleObjects { get; private set; }

        public ObservableCollection<Conversion> Conversions { get; set; }

        /// <summary>
        /// SetProperty raises change notification, so bound views follow the selection.
        /// </summary>
        public Conversion SelectedConversion
        {
            get
            {
                return selectedConversion;
            }
            set
            {
                SetProperty(ref selectedConversion, value);
            }
        }

        public ObjectsType? SourceType { get; set; }
        #endregion Properties

        #region Methods

        /// <summary>
        /// Passing null only clears the list and the selection. Otherwise a fresh source object of
        /// that type is created. Each convertible type other than its own, in the same enum family
        /// (both hydrological model types or both river types), gets a Conversion against a fresh
        /// object of that type. For example, if GR4J and HBV are both hydrological model types, a
        /// GR4J source yields a GR4J to HBV entry and none to a river type.
        /// </summary>
        public void SetConversions(ObjectsType? type)
        {
            Conversions.Clear();
            SourceType = type;
            if (type != null)
            {
                ObjectsType[] hydrological_models = (ObjectsType[])Enum.GetValues(typeof(HydrologicalModelType));
                ObjectsType[] reaches = (ObjectsType[])Enum.GetValues(typeof(RiverType));

                var source = HydroObjectFactory.Create((ObjectsType)type);

                foreach (var c in ConvertibleObjects)
                {
                    if ((source.Type != c) & ((hydrological_models.Contains(source.Type) & hydrological_models.Contains(c)) |
                        (reaches.Contains(source.Type) & reaches.Contains(c))))
                        Conversions.Add(new Conversion(source, HydroObjectFactory.Create((ObjectsType)c)));
                }
            }
            // Selects the first candidate, or null when none was built.
            SelectedConversion = Conversions.Any() ? Conversions.First() : null;
        }

        /// <summary>
        /// ToList builds every replacement before any object is replaced in a model. Each original
        /// is then swapped for its replacement in its own parent model.
        /// </summary>
        public void Convert(List<HydroObject> hydroObjects, ObjectsType targetType)
        {
            var convertedHydroObjects = hydroObjects.Select(ho => new Tuple<HydroObject, HydroObject>(ho, GetConvertedHydroObject(ho, targetType))).ToList();
            foreach (var item in convertedHydroObjects)
            {
                Model m = item.Item1.ParentModel;
                m.Objects.Replace(item.Item1, item.Item2);
            }

        }

        /// <summary>
        /// Moves every link of the original object onto the new one. The data carried on each link
        /// is remapped through the selected conversion's transfers, matching by source parameter
        /// name and ignoring transfers with no target index. A data link with no match is removed,
        /// and a link left with no data links in either direction is removed from both ends and
        /// from the model.
        /// </summary>
        private HydroObject GetConvertedHydroObject(HydroObject initialHydroObject, ObjectsType targetType)
        {
            var targetHydroObject = CreateHydroObject(initialHydroObject, targetType);
            Model m = initialHydroObject.ParentModel;

            List<DataLink> dataLinks = new List<DataLink>();
            List<Link> links = new List<Link>();
            // On an up link the object is the downstream end. Its UpDownDataLinks feed its inputs,
            // so their TargetName is remapped by input transfers; its DownUpDataLinks read its
            // outputs, so their SourceName is remapped by output transfers.
            foreach (var link in initialHydroObject.UpLinks)
            {
                dataLinks.Clear();
                foreach (var dataLink in link.UpDownDataLinks)
                {
                    var transferList = selectedConversion.InputTransfers.Where(pt => pt.SourceName == dataLink.TargetName && pt.TargetIndex != null).ToList();
                    // Only the first match is used; e.g. a data link targeting the source's
                    // Precipitation input is retargeted to the name of the target's Precipitation
                    // input.
                    if (transferList.Any()) dataLink.TargetName = transferList.First().TargetName;
                    else dataLinks.Add(dataLink);
                }
                // Unmatched data links are removed after the loop, not while it enumerates them.
                foreach (var dataLink in dataLinks)
                {
                    link.UpDownDataLinks.Remove(dataLink);
                }
                dataLinks.Clear();
                foreach (var dataLink in link.DownUpDataLinks)
                {
                    var transferList = selectedConversion.OutputTransfers.Where(pt => pt.SourceName == dataLink.SourceName && pt.TargetIndex != null).ToList();
                    if (transferList.Any()) dataLink.SourceName = transferList.First().TargetName;
                    else dataLinks.Add(dataLink);
                }
                foreach (var dataLink in dataLinks)
                {
                    link.DownUpDataLinks.Remove(dataLink);
                }
                // The link now points at the new object. Its ID equals the original's, so IdDown
                // keeps the same value.
                link.DownObject = targetHydroObject;
                link.IdDown = targetHydroObject.ID;
                targetHydroObject.UpLinks.Add(link);

                if (link.UpDownDataLinks.Count == 0 && link.DownUpDataLinks.Count == 0)
                {
                    links.Add(link);
                }
            }
            // Links with no data links left are detached from both ends and from the model.
            foreach (var link in links)
            {
                link.UpObject.DownLinks.Remove(link);
                link.DownObject.UpLinks.Remove(link);
                m.Links.Remove(link);
            }

            links.Clear();
            // Down links mirror the up-link case, with the object as the upstream end:
            // DownUpDataLinks feed its inputs and UpDownDataLinks carry its outputs.
            foreach (var link in initialHydroObject.DownLinks)
            {
                dataLinks.Clear();
                foreach (var dataLink in link.DownUpDataLinks)
                {
                    var transferList = selectedConversion.InputTransfers.Where(pt => pt.SourceName == dataLink.TargetName && pt.TargetIndex != null).ToList();
                    if (transferList.Any()) dataLink.TargetName = transferList.First().TargetName;
                    else dataLinks.Add(dataLink);
                }
                foreach (var dataLink in dataLinks)
                {
                    link.DownUpDataLinks.Remove(dataLink);
                }
                dataLinks.Clear();
                foreach (var dataLink in link.UpDownDataLinks)
                {
                    var transferList = selectedConversion.OutputTransfers.Where(pt => pt.SourceName == dataLink.SourceName && pt.TargetIndex != null).ToList();
                    if (transferList.Any()) dataLink.SourceName = transferList.First().TargetName;
                    else dataLinks.Add(dataLink);
                }
                foreach (var dataLink in dataLinks)
                {
                    link.UpDownDataLinks.Remove(dataLink);
                }
                link.UpObject = targetHydroObject;
                link.IdUp = targetHydroObject.ID;
                targetHydroObject.DownLinks.Add(link);

                if (link.UpDownDataLinks.Count == 0 && link.DownUpDataLinks.Count == 0)
                {
                    links.Add(link);
                }
            }
            foreach (var link in links)
            {
                link.UpObject.DownLinks.Remove(link);
                link.DownObject.UpLinks.Remove(link);
                m.Links.Remove(link);
            }

            // Values are copied by position, and only where both indices exist. Parameters without
            // a counterpart keep whatever value the new object was created with.
            foreach (var parameterTransfer in selectedConversion.ParameterTransfers)
            {
                if (parameterTransfer.TargetIndex != null && parameterTransfer.SourceIndex != null)
                    targetHydroObject.Parameters[(int)parameterTransfer.TargetIndex].Value = initialHydroObject.Parameters[(int)parameterTransfer.SourceIndex].Value;
            }
            foreach (var parameterTransfer in selectedConversion.InitialConditionTransfers)
            {
                if (parameterTransfer.TargetIndex != null && parameterTransfer.SourceIndex != null)
                    targetHydroObject.InitialStates[(int)parameterTransfer.TargetIndex].Value = initialHydroObject.InitialStates[(int)parameterTransfer.SourceIndex].Value;
            }
            return targetHydroObject;
        }
        /// <summary>
        /// Creates the replacement and copies identity, position, zone and state flags. Keeping the
        /// ID means the links' IdUp and IdDown values still match. In the description, the old
        /// type's enum description text is replaced by the new type's.
        /// </summary>
        private HydroObject CreateHydroObject(HydroObject initialHydroObject, ObjectsType targetType)
        {
            var targetHydroObject = HydroObjectFactory.Create(targetType);
            targetHydroObject.Description = initialHydroObject.Description
                .Replace(RSMinerve.Base.EnumDescriptionConverter.GetEnumDescription(initialHydroObject.Type), RSMinerve.Base.EnumDescriptionConverter.GetEnumDescription(targetHydroObject.Type));
            targetHydroObject.ID = initialHydroObject.ID;
            targetHydroObject.IsStateDependent = initialHydroObject.IsStateDependent;
            targetHydroObject.Selected = initialHydroObject.Selected;
            targetHydroObject.X = initialHydroObject.X;
            targetHydroObject.Y = initialHydroObject.Y;
            targetHydroObject.Zone = initialHydroObject.Zone;
            // The new object takes the active state of the object it replaces.
            targetHydroObject.IsActive = initialHydroObject.IsActive;

            return targetHydroObject;
        }
        #endregion Methods
    }
}
