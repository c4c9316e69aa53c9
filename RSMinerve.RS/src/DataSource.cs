using System.Xml;
using Microsoft.Practices.Prism.Mvvm;
using RSMinerve.DB;

namespace RSMinerve.RS
{
    /// <summary>
    /// The database input of one object type, named after the type: either a group of the
    /// database or a single dataset. A file keeps only the names of the group and the dataset,
    /// in GroupName and DatasetName, until the database is open.
    /// </summary>
    public class DataSource : BindableBase
    {
        private string name;
        private Group group;
        private Dataset dataset;

        public DataSource()
        {
        }

        public DataSource(string name)
        {
            this.name = name;
        }

        public string Name
        {
            get { return name; }
            set { SetProperty(ref name, value); }
        }

        public Group Group
        {
            get { return group; }
            set { SetProperty(ref group, value); }
        }

        public Dataset Dataset
        {
            get { return dataset; }
            set { SetProperty(ref dataset, value); }
        }

        internal string GroupName { get; set; }

        internal string DatasetName { get; set; }

        internal void Read(XmlReader xmlReader)
        {
            if (xmlReader.IsEmptyElement) return;
            XmlReader subTree = xmlReader.ReadSubtree();
            subTree.Read();
            while (subTree.Read())
            {
                if (!subTree.IsStartElement() || subTree.IsEmptyElement) continue;
                switch (subTree.Name)
                {
                    case "Name":
                        if (subTree.Read()) Name = subTree.Value.Trim('\n');
                        break;
                    case "Group":
                        if (subTree.Read()) GroupName = subTree.Value.Trim('\n');
                        break;
                    case "Dataset":
                        if (subTree.Read()) DatasetName = subTree.Value.Trim('\n');
                        break;
                }
            }
            subTree.Close();
        }

        /// <summary>
        /// The names are taken from the group and dataset when they are set, otherwise from the
        /// names read.
        /// </summary>
        internal void Write(string elementName, XmlWriter xmlWriter)
        {
            xmlWriter.WriteStartElement(elementName);
            xmlWriter.WriteElementString("Name", Name);
            string groupName = Group != null ? Group.Name : GroupName;
            if (groupName != null) xmlWriter.WriteElementString("Group", groupName);
            string datasetName = Dataset != null ? Dataset.Name : DatasetName;
            if (datasetName != null) xmlWriter.WriteElementString("Dataset", datasetName);
            xmlWriter.WriteEndElement();
        }
    }
}
