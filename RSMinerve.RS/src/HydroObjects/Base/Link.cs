/*
 * A Link joins an upstream and a downstream HydroObject and carries two DataLinks collections: one
 * for data sent down the link and one for data sent back up. Each link is identified by a Guid,
 * and integer ids are kept for files that predate Guids. After reading, Restore must be called
 * with the model to turn the stored ids or Guids into object references. Persistence uses either a
 * line-based text format or XML, and both Write methods read the endpoints, so UpObject and
 * DownObject must be set before writing. Flow derives the link's kind from its data links.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using RSMinerve.Base;
using System.Xml;

namespace RSMinerve.RS.HydroObjects.Base
{
    public class Link : IConnection
    {
        #region constructor

        /// <summary>
        /// Every new link gets a fresh Guid and empty data-link collections; Read(XmlReader) may
        /// overwrite the Guid afterwards.
        /// </summary>
        public Link()
        {
            DownUpDataLinks = new DataLinks();
            UpDownDataLinks = new DataLinks();
            Guid = Guid.NewGuid();
        }

        #endregion

        public DataLinks UpDownDataLinks { get; private set; }
        public DataLinks DownUpDataLinks { get; private set; }

        public bool Selected { get; set; }

        /// <summary>
        /// IsSelected and Selected read and write the same flag.
        /// </summary>
        public bool IsSelected { get { return Selected; } set { Selected = value; } }

        #region id

        private HydroObject upObject;
        public HydroObject UpObject { get { return upObject;  } set { upObject = value;  } }

        private HydroObject downObject;
        public HydroObject DownObject { get { return downObject; } set { downObject = value; } }

        [Obsolete("Use GuidDown instead.")]
        internal int IdDown { get; set; }

        [Obsolete("Use GuidUp instead.")]
        internal int IdUp { get; set; }

        [Obsolete("Use Guid instead.")]
        public int ID { get; set; }

        /// <summary>
        /// GuidDown and GuidUp hold the endpoint Guids read from XML until Restore looks the
        /// objects up.
        /// </summary>
        internal Guid GuidDown { get; set; }
        internal Guid GuidUp { get; set; }

        public Guid Guid { get; set; }
        #endregion
        
        #region methodes

        /// <summary>
        /// Water takes precedence: if any data link in either direction is Water, the link is
        /// Water. Otherwise the first up-down data link decides, then the first down-up one. With
        /// no data links at all the result is Invalid.
        /// </summary>
        public FlowEnum Flow
        {
            get
            {
                if (UpDownDataLinks.Any(dl => dl.Flow == FlowEnum.Water) || DownUpDataLinks.Any(dl => dl.Flow == FlowEnum.Water))
                {
                    return FlowEnum.Water;
                }
                else if (UpDownDataLinks.Any())
                {
                    return UpDownDataLinks.First().Flow;
                }
                else
                {
                    return DownUpDataLinks.Any() ? DownUpDataLinks.First().Flow : FlowEnum.Invalid;
                }
            }
        }

        /// <summary>
        /// Missing endpoints are reported as warnings added to the given validity rather than
        /// thrown, so a single call can record both messages.
        /// </summary>
        public void IsReadyToCompute(Validity validity)
        {
            if (validity == null)
            {
                throw new ArgumentNullException("validity");
            }
            if (upObject == null)
            {
                ValidMessage message = new ValidMessage();
                message.Category = ValidMessage.MessageCategoryEnum.Warning;
                message.Message = "The Link " + Convert.ToString(Guid) + " has no upstream object";
                validity.Messages.Add(message);
            }
            if (downObject == null)
            {
                ValidMessage message = new ValidMessage();
                message.Category = ValidMessage.MessageCategoryEnum.Warning;
                message.Message = "The Link " + Convert.ToString(Guid) + " has no downstream object";
                validity.Messages.Add(message);
            }
        }

        /// <summary>
        /// When both endpoint Guids are set, the objects are found by Guid. Otherwise the integer
        /// ids are used, and the found objects' Guids are copied back so that later XML writes
        /// carry Guids.
        /// </summary>
        internal void Restore(Model model)
        {
            if (GuidDown != new Guid() && GuidUp != new Guid())
            {
                this.DownObject = model.Objects.Find(GuidDown);
                this.UpObject = model.Objects.Find(GuidUp);
            }
            else //Version <4.0
            {
                this.DownObject = model.Objects.Find(IdDown);
                GuidDown = DownObject.Guid;
                this.UpObject = model.Objects.Find(IdUp);
                GuidUp=UpObject.Guid;
            }
        }
      
        /// <summary>
        /// Only the data links are copied, each rebuilt from its fields. The copy has its own new
        /// Guid and no endpoints, so the caller must set UpObject and DownObject.
        /// </summary>
        internal Link Copy()
        {
            Link newLink = new Link();
            newLink.DownUpDataLinks.Clear();
            foreach (DataLink downUpDataLink in this.DownUpDataLinks)
            {
                newLink.DownUpDataLinks.Add(new DataLink(downUpDataLink.Type, downUpDataLink.Unit, downUpDataLink.TargetName, downUpDataLink.SourceName, downUpDataLink.Flow) );
            }
            newLink.UpDownDataLinks.Clear();
            foreach (DataLink upDownDataLink in this.UpDownDataLinks)
            {
                newLink.UpDownDataLinks.Add(new DataLink(upDownDataLink.Type, upDownDataLink.Unit, upDownDataLink.TargetName, upDownDataLink.SourceName, upDownDataLink.Flow));
            }
            return newLink;
        }
        
        [Obsolete("Read(StreamReader sr) is obsolete, please use Read(XmlReader xmlReader) instead.", false)]
        internal void Read(System.IO.StreamReader sr)
        {
            // The first line is the record header and is discarded; the second is the format
            // version, parsed as an invariant-culture number.
            var str=sr.ReadLine(); //Link

            var version = RSApplication.DoubleFromInvariantString(sr.ReadLine());

            this.ID = Convert.ToInt32(sr.ReadLine());
            // Only files below version 4.0 have a Selected line here, so the number of lines read
            // depends on the version.
            if(version<4.0)  Selected = Convert.ToBoolean(sr.ReadLine());
            this.IdUp = Convert.ToInt32(sr.ReadLine());
            this.IdDown = Convert.ToInt32(sr.ReadLine());

            // The up-down collection comes before the down-up one, in the same order Write emits
            // them.
            this.UpDownDataLinks.Read(sr);
            this.DownUpDataLinks.Read(sr);

        }

        [Obsolete("Write(StreamWriter sw) is obsolete, please use Write(XmlWriter xmlWriter) instead.")]
        public void Write(System.IO.StreamWriter sw)
        {
            if (sw == null)
            {
                throw new ArgumentNullException("sw");
            }
            // Writes version 4.001 with no Selected line, matching Read's branch for versions 4.0
            // and above. Endpoints are written as their integer IDs.
            sw.WriteLine("Link");
            sw.WriteLine("4.001");

            sw.WriteLine(this.ID);
            sw.WriteLine(UpObject.ID);
            sw.WriteLine(DownObject.ID);

            this.UpDownDataLinks.Write(sw);
            this.DownUpDataLinks.Write(sw);
        }

        internal void Read(XmlReader xmlReader)
        {
            // An empty element has no children to read, so the method returns at once.
            if (xmlReader.IsEmptyElement) return;
            XmlReader subtreeReader = xmlReader.ReadSubtree();

            // The loop then visits the descendants, skipping end tags and empty elements.
            subtreeReader.Read(); //Point at the first subnode, usually "Id"
            while (subtreeReader.Read())
                if (!subtreeReader.IsStartElement() || subtreeReader.IsEmptyElement) continue;
                else switch (subtreeReader.Name)
                {
                        // For value elements the extra Read moves onto the text node, so Value
                        // holds the content. Both integer ids and Guids are accepted, which fills
                        // whichever fields Restore checks later.
                        case "Id": if (subtreeReader.Read()) ID = Convert.ToInt32(subtreeReader.Value); break;
                        case "UpObjectId": if (subtreeReader.Read()) IdUp = Convert.ToInt32(subtreeReader.Value); break;
                        case "DownObjectId": if (subtreeReader.Read()) IdDown = Convert.ToInt32(subtreeReader.Value); break;
                        case "Guid": if (subtreeReader.Read()) Guid = new Guid(subtreeReader.Value); break;
                        case "UpObjectGuid": if (subtreeReader.Read()) GuidUp = new Guid(subtreeReader.Value); break;
                        case "DownObjectGuid": if (subtreeReader.Read()) GuidDown = new Guid(subtreeReader.Value); break;
                        case "UpDownDataLinks": this.UpDownDataLinks.Read(xmlReader); break;
                        case "DownUpDataLinks": this.DownUpDataLinks.Read(xmlReader); break;
                    }

            // Closing the subtree reader leaves the outer reader on the link's end tag, so the
            // caller continues after this link.
            subtreeReader.Close();
        }

        /// <summary>
        /// Only Guids are written, not the integer ids; the endpoints must be set because their
        /// Guids are read here.
        /// </summary>
        internal void Write(string name, XmlWriter xmlWriter)
        {
            xmlWriter.WriteStartElement(name);
            xmlWriter.WriteElementString("Guid", Guid.ToString());
            xmlWriter.WriteElementString("UpObjectGuid", UpObject.Guid.ToString());
            xmlWriter.WriteElementString("DownObjectGuid", DownObject.Guid.ToString());

            UpDownDataLinks.Write("UpDownDataLinks", xmlWriter);
            DownUpDataLinks.Write("DownUpDataLinks", xmlWriter);

            xmlWriter.WriteEndElement();
        }
        #endregion
    }
}
