namespace RSMinerve.RS.HydroObjects.Base
{
    using System.Xml;
    using Microsoft.Practices.Prism.Mvvm;

    /// <summary>
    /// The image drawn behind a model's diagram, kept as a file path; null means none.
    /// </summary>
    public class BackgroundImage : BindableBase
    {
        private string image;

        public string Image
        {
            get { return image; }
            set { SetProperty(ref image, value); }
        }

        internal void Read(XmlReader xmlReader)
        {
            if (xmlReader.IsEmptyElement) return;
            XmlReader subTree = xmlReader.ReadSubtree();
            subTree.Read();
            while (subTree.Read())
            {
                if (subTree.IsStartElement() && !subTree.IsEmptyElement && subTree.Name == "Image" && subTree.Read())
                {
                    Image = subTree.Value.Trim('\n');
                }
            }
            subTree.Close();
        }

        /// <summary>
        /// Without an image the element is written empty, which Read leaves as null.
        /// </summary>
        internal void Write(string name, XmlWriter xmlWriter)
        {
            xmlWriter.WriteStartElement(name);
            if (Image != null) xmlWriter.WriteElementString("Image", Image);
            xmlWriter.WriteEndElement();
        }
    }
}
