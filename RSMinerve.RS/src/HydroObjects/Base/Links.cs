/*
 * Links is the model's list of Link objects; it supports enumeration and raises CollectionChanged
 * from its Add, Remove and Clear methods. Adding or removing a link also updates the DownLinks and
 * UpLinks of its endpoint objects. Where an endpoint is a GroupInterface, adding a link can create
 * interface parameters, and removing one makes the interface revalidate its data links. Find
 * locates links by Guid, legacy id, endpoint object or a point on the canvas. Reading, in either
 * the text or the XML format, only fills the list; RestoreObjects must follow to resolve the
 * endpoint references.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Xml;
using Microsoft.Practices.Prism.Mvvm;
using RSMinerve.Base;
using RSMinerve.Base.Converters;

namespace RSMinerve.RS.HydroObjects.Base
{
    public class Links : IEnumerable<Link>, INotifyCollectionChanged
    {
        public delegate void CollectionChangedEventHandler(object sender, NotifyCollectionChangedEventArgs e);

        #region private field

        /// <summary>
        /// Links are kept in insertion order, and enumeration and every Find walk them in that
        /// order, so the first match wins.
        /// </summary>
        readonly List<Link> list = new List<Link>();

        #endregion

        #region events

        public event NotifyCollectionChangedEventHandler CollectionChanged;

        #endregion

        #region IEnumerable<Link> Members

        System.Collections.Generic.IEnumerator<Link> IEnumerable<Link>.GetEnumerator()
        {
            return list.GetEnumerator();
        }

        #endregion

        #region IEnumerable Members
     
        /// <summary>
        /// All enumerators return the underlying list's enumerator, so changing the collection
        /// while iterating over it throws.
        /// </summary>
        public IEnumerator<Link> GetEnumerator()
        {
            return list.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return list.GetEnumerator();
        }
        #endregion

        /// <summary>
        /// Handlers run synchronously on the caller's thread; with no subscribers nothing happens.
        /// </summary>
        protected void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            if (CollectionChanged != null)
                CollectionChanged(this, e);
        }

        #region methods

        /// <summary>
        /// A link is created only when at least one data link is given and every data link names an
        /// existing output on its source side and an existing input on its target side. Otherwise
        /// the call does nothing and raises no event. For example, a single up-down data link whose
        /// SourceName is not among upObject's outputs blocks the whole link.
        /// </summary>
        internal void Add(HydroObject upObject, HydroObject downObject, List<DataLink> upDownDataLinks, List<DataLink> downUpDataLinks)
        {
            var isAllParametersExist = true;
            foreach (var dl in upDownDataLinks)
            {
                isAllParametersExist &= upObject.Outputs.Exists(dl.Type, dl.SourceName);
                isAllParametersExist &= downObject.Inputs.Exists(dl.Type, dl.TargetName);
            }
            foreach (var dl in downUpDataLinks)
            {
                isAllParametersExist &= downObject.Outputs.Exists(dl.Type, dl.SourceName);
                isAllParametersExist &= upObject.Inputs.Exists(dl.Type, dl.TargetName);
            }

            if (isAllParametersExist & (upDownDataLinks.Count>0 || downUpDataLinks.Count > 0))
            {
                var newLink = new Link();
                // The new link is registered on both endpoints as well as in this list, so the
                // objects' link lists and the collection stay in step. The given DataLink
                // instances are added as they are.
                upObject.DownLinks.Add(newLink);
                downObject.UpLinks.Add(newLink);
                newLink.UpObject = upObject;
                newLink.DownObject = downObject;

                foreach (var dl in upDownDataLinks)
                {
                    newLink.UpDownDataLinks.Add(dl);
                }
                foreach (var dl in downUpDataLinks)
                {
                    newLink.DownUpDataLinks.Add(dl);
                }
                list.Add(newLink);

                OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, newLink));
            }
        }
        
        /// <summary>
        /// Links missing either endpoint are dropped first, and the event afterwards carries only
        /// the remaining links. Each remaining link is attached to its endpoints and appended.
        /// Unlike the other Add, its data links are not checked against the objects' parameters.
        /// </summary>
        internal void Add(List<Link> links)
        {
            links = links.Where(l => l.UpObject != null & l.DownObject != null).ToList();
            foreach (Link l in links)
            { 
                l.UpObject.DownLinks.Add(l);
                
                GroupInterface upInterface;

                // When the upstream end is a group interface, each data link whose interface-side
                // name is not yet an interface parameter gets one, built from the matching
                // parameter of the downstream object and tagged Upstream. For example, an up-down
                // data link with SourceName "Q" and no "Q" output on the interface adds "Q" from
                // the downstream input named by TargetName, if that input exists; otherwise the
                // data link is skipped.
                if ((upInterface = l.UpObject as GroupInterface) != null)
                {
                    foreach (var dl in l.UpDownDataLinks.Where(dl => upInterface.Outputs.All(output => output.Name != dl.SourceName)))
                    {
                        Parameter p = l.DownObject.Inputs.FirstOrDefault(input => input.Name == dl.TargetName);
                        if (p != null)
                        {
                            upInterface.Add(dl.SourceName, p, l.DownObject, ParameterPosition.Upstream);
                        }
                    }
               
                    foreach (var dl in l.DownUpDataLinks.Where(dl => upInterface.Inputs.All(input => input.Name != dl.TargetName)))
                    {
                        Parameter p = l.DownObject.Outputs.FirstOrDefault(output => output.Name == dl.SourceName);
                        if (p != null)
                        {
                            upInterface.Add(dl.TargetName, p, l.DownObject, ParameterPosition.Upstream);
                        }
                    }
                }

                l.DownObject.UpLinks.Add(l);

                GroupInterface downInterface;

                // This is the mirror case for a downstream interface: new interface parameters are
                // taken from the upstream object's inputs and outputs and tagged Downstream.
                if ((downInterface = l.DownObject as GroupInterface) != null)
                {
                    
                    foreach (var dl in l.DownUpDataLinks.Where(dl => downInterface.Outputs.All(output => output.Name != dl.SourceName)))
                    {
                        Parameter p = l.UpObject.Inputs.FirstOrDefault(input => input.Name == dl.TargetName);
                        if (p != null)
                        {
                            downInterface.Add(dl.SourceName, p, l.UpObject, ParameterPosition.Downstream);
                        }
                    }
                    
                    foreach (var dl in l.UpDownDataLinks.Where(dl => downInterface.Inputs.All(input => input.Name != dl.TargetName)))
                    {
                        Parameter p = l.UpObject.Outputs.FirstOrDefault(output => output.Name == dl.SourceName);
                        if (p != null)
                        {
                            downInterface.Add(dl.TargetName, p, l.UpObject, ParameterPosition.Downstream);
                        }
                    }
                }
                list.Add(l);
            }
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, links));
        }

        /// <summary>
        /// Detaches the link from whichever endpoints are set, then has each GroupInterface
        /// endpoint recheck its data links now that this link is gone. The Remove event is raised
        /// even if the link was not in the list.
        /// </summary>
        internal void Remove(Link link)
        {
            if (link.UpObject != null)
            {
                link.UpObject.DownLinks.Remove(link);

                GroupInterface upInterface;
                if ((upInterface = link.UpObject as GroupInterface) != null)
                {
                    upInterface.ValidateDataLink();
                }
            }

            if (link.DownObject !=null)
            {
                 link.DownObject.UpLinks.Remove(link);

                GroupInterface downInterface;
                if ((downInterface = link.DownObject as GroupInterface) != null)
                {
                    downInterface.ValidateDataLink();
                }
            }

            list.Remove(link);

            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, link));
        }

        /// <summary>
        /// Null or empty input returns without an event. Otherwise each link is detached as in
        /// Remove(Link), and one Remove event carries the whole list.
        /// </summary>
        internal void Remove(List<Link> links)
        {
            if (links == null || !links.Any()) return;
            foreach (Link l in links)
            {
                if (l.UpObject != null)
                {
                    l.UpObject.DownLinks.Remove(l);

                    GroupInterface upInterface;
                    if ((upInterface = l.UpObject as GroupInterface) != null)
                    {
                        upInterface.ValidateDataLink();
                    }
                }

                if (l.DownObject != null)
                {
                    l.DownObject.UpLinks.Remove(l);

                    GroupInterface downInterface;
                    if ((downInterface = l.DownObject as GroupInterface) != null)
                    {
                        downInterface.ValidateDataLink();
                    }
                }
                list.Remove(l);
            }
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, links));
        }

        /// <summary>
        /// The matching links are copied with ToList before removal, because Remove changes list
        /// and would break a Where still running over it.
        /// </summary>
        internal void Remove(HydroObject hydroObject)
        {
            Remove(list.Where(l => l.UpObject == hydroObject | l.DownObject == hydroObject).ToList());
        }

        internal void Remove(List<HydroObject> hydroObjects)
        {
            Remove(list.Where(l => hydroObjects.Contains(l.UpObject) | hydroObjects.Contains(l.DownObject)).ToList());
        }

        internal void Clear()
        {
            list.Clear();
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        [Obsolete("Use Link Find(Guid searchGuid) instead")]
        internal Link Find(int searchId)
        {
            return this.FirstOrDefault(link => link.ID == searchId);
        }
        internal Link Find(Guid searchGuid)
        {
            return this.FirstOrDefault(link => link.Guid == searchGuid);
        }

        /// <summary>
        /// Tests whether a point on the canvas lies on a link. The distances from the point to the
        /// two ends add up to the link length on the segment and to more anywhere else, so the
        /// point is accepted when that excess is under 2/zoom. For example, take a link from (0,0)
        /// to (10,0) and the point (5,1): the distances sum to 10.198, which is accepted at zoom 1
        /// (limit 12) but rejected at zoom 20 (limit 10.1). The first hit is returned, or null if
        /// none matches; both endpoints must be set.
        /// </summary>
        internal Link Find(float x, float y, double zoom)
        {
            foreach (Link link in this)
            {
                //couple de coordonne des noeuds selectionnees: upObject (depart) et downObject (fin/arrive)
                float x1 = link.UpObject.X;
                float x2 = link.DownObject.X;

                float y1 = link.UpObject.Y;
                float y2 = link.DownObject.Y;

                //calcul Longueur du lien et du segment de recherche priori
                float a = x2 - x1;
                float b = y2 - y1;
                Single lienLength = Convert.ToSingle(Math.Sqrt(a * a + b * b));

                a = x - x1;
                b = y - y1;
                float lineA = Convert.ToSingle(Math.Sqrt(a * a + b * b));

                a = (x2 - x);
                b = (y2 - y);
                float lineB = Convert.ToSingle(Math.Sqrt(a * a + b * b));

                if (lineA + lineB < lienLength + 2.0 / zoom)
                {
                    return link;
                    //ok j'ai trouve le lien
                }
            }
            return null;
        }

        internal List<Link> Find(HydroObject hydroObject)
        {
            return list.Where(l => l.UpObject == hydroObject | l.DownObject == hydroObject).ToList();
        }

        #endregion

        #region Save and read Methods

        /// <summary>
        /// Resolves each link's endpoints from the model after a read. This must run before
        /// anything uses UpObject or DownObject of loaded links, Write and Find(x, y, zoom)
        /// included. It does not add the links to the objects' link lists.
        /// </summary>
        internal void RestoreObjects(Model model)
        {
            foreach (Link l in this)
            {
                l.Restore(model);
            }
        }

        /// <summary>
        /// Counts links whose two ends are each either missing or of a type listed in
        /// RSIIObjectsType, with at least one end present. For example, a link with no downstream
        /// object and an upstream object of such a type counts once.
        /// </summary>
        [Obsolete]
        internal int CountRSII()
        {
            int numerrs = 0;
            foreach (Link p in this)
            {
                bool isLinkedWithLinksInterface = false;
                bool isLinkedFromLinksInterface = false;
                if (p.DownObject == null) { isLinkedWithLinksInterface = true; }
                else if (((ObjectsType[])Enum.GetValues(typeof(RSIIObjectsType))).Contains(p.DownObject.Type)) { isLinkedWithLinksInterface = true; }
                if (p.UpObject == null) { isLinkedFromLinksInterface = true; }
                else if (((ObjectsType[])Enum.GetValues(typeof(RSIIObjectsType))).Contains(p.UpObject.Type)) { isLinkedFromLinksInterface = true; }
                if (isLinkedWithLinksInterface & isLinkedFromLinksInterface && (p.DownObject != null || p.UpObject != null)) { numerrs = numerrs + 1; }
            }
            return numerrs;
        }

        [Obsolete("Read(StreamReader sr) is obsolete, please use Read(XmlReader xmlReader) instead.", false)]
        internal void Read(System.IO.StreamReader sr)
        {
            // The name, version and id header lines are skipped, and the count line sets how many
            // Link records follow. The list is cleared first, so loaded links replace the current
            // ones; no event is raised and no endpoints are wired.
            var str = sr.ReadLine(); //Links            
            sr.ReadLine(); //version
            sr.ReadLine(); //id
            int count = Convert.ToInt32(sr.ReadLine());

            list.Clear();
            for (int i = 0; i <= count - 1; i++)
            {
                Link link = new Link();
                link.Read(sr);
                list.Add(link);
            }
        }

        [Obsolete("Write(StreamWriter sw) is obsolete, please use Write(XmlWriter xmlWriter) instead.")]
        internal void Write(System.IO.StreamWriter sw)
        {
            sw.WriteLine("Links");
            sw.WriteLine("4.001");
            // The count is written twice because Read takes the first of these lines as an id and
            // the second as the count.
            sw.WriteLine(this.Count());
            sw.WriteLine(this.Count());
            foreach (Link link in this)
            {
                link.Write(sw);
            }
        }

        internal void Read(XmlReader xmlReader)
        {
            // Each "Link" child element is read with the subtree reader and appended. Unlike the
            // text Read, the list is not cleared, so links read here are added to any already
            // present.
            if (xmlReader.IsEmptyElement) return;
            XmlReader subtreeReader = xmlReader.ReadSubtree();

            subtreeReader.Read(); //Point at the first subnode, usually "Id"
            while (subtreeReader.Read())
            {
                if (!subtreeReader.IsStartElement() || subtreeReader.IsEmptyElement) continue;
                switch (subtreeReader.Name)
                {
                    // The extra Read skips the Id element's text node.
                    case "Id": subtreeReader.Read(); break;
                    case "Link":
                        Link link = new Link();
                        link.Read(subtreeReader);
                        list.Add(link);
                        break;
                }
            }
            subtreeReader.Close();
        }

        /// <summary>
        /// Each link is written as a "Link" child, in list order, inside an element named by the
        /// caller, which is the layout Read(XmlReader) expects.
        /// </summary>
        internal void Write(string name, XmlWriter xmlWriter)
        {
            xmlWriter.WriteStartElement(name);

            foreach (Link link in this)
            {
                link.Write("Link", xmlWriter);
            }
            xmlWriter.WriteEndElement();
        }

        #endregion

    }
}
