/*
 * Groups hydro objects of one ObjectsType for display, with a list of zones and a display name and
 * image derived from the type.
 */
using RSMinerve.Base.Converters;
using RSMinerve.Infrastructure;
using RSMinerve.RS.HydroObjects.Base;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;

namespace RSMinerve.Modules.EditingTool.ViewModels
{
    public class ObjectsTypeViewModel : Microsoft.Practices.Prism.Mvvm.BindableBase
    {
        #region Constructors

        public ObjectsTypeViewModel(ObjectsType type)
        {
            Type = type;
            Zones = new ObservableCollection<ZoneViewModel>();
            Objects = new ObservableCollection<HydroObject>();
        }

        /// <summary>
        /// The list is copied into a new collection, so later changes to the passed list do not
        /// appear in Objects; Zones starts empty in both constructors.
        /// </summary>
        public ObjectsTypeViewModel(ObjectsType type, List<HydroObject> objects)
        {
            Type = type;
            Zones = new ObservableCollection<ZoneViewModel>();
            Objects = new ObservableCollection<HydroObject>(objects);
        }

        #endregion // Constructors

        public ObjectsType Type { get; set; }
        public ObservableCollection<ZoneViewModel> Zones { get; }
        public ObservableCollection<HydroObject> Objects { get; private set; }
        /// <summary>
        /// Name and Image are computed from Type on every read and raise no change notification of
        /// their own.
        /// </summary>
        public string Name => EnumDescriptionConverter.GetEnumDescription(Type);
        public DataTemplate Image => ObjectsTypeToImageConverter.GetImage(Type);
    }
}
