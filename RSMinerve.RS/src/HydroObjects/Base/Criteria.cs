namespace RSMinerve.RS.HydroObjects.Base
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Xml;

    /// <summary>
    /// The conditions of one transition, joined left to right by their operators.
    /// </summary>
    public class Criteria : List<CriteriaElement>
    {
        /// <summary>
        /// An And or Or element joins the result so far; any other element starts over from its
        /// own test. An empty list is false, so a transition without criteria never fires.
        /// </summary>
        public bool State
        {
            get
            {
                bool state = false;
                foreach (CriteriaElement element in this)
                {
                    switch (element.Operator)
                    {
                        case BooleanOperatorEnum.OperatorAnd:
                        case BooleanOperatorEnum.OperatorAndNot:
                            state = state && element.State;
                            break;
                        case BooleanOperatorEnum.OperatorOr:
                        case BooleanOperatorEnum.OperatorOrNot:
                            state = state || element.State;
                            break;
                        default:
                            state = element.State;
                            break;
                    }
                }
                return state;
            }
        }

        /// <summary>
        /// Layout: header, version, count, then count criterion blocks.
        /// </summary>
        [Obsolete("Read(StreamReader sr) is obsolete, please use Read(XmlReader xmlReader) instead.", false)]
        internal void Read(StreamReader sr)
        {
            sr.ReadLine(); // Header
            sr.ReadLine(); // Version
            int count = Convert.ToInt32(sr.ReadLine());
            for (int i = 0; i < count; i++)
            {
                var element = new CriteriaElement();
                element.Read(sr);
                Add(element);
            }
        }

        [Obsolete("Write(StreamWriter sw) is obsolete, please use Write(XmlWriter xmlWriter) instead.")]
        internal void Write(StreamWriter sw)
        {
            sw.WriteLine("Criteria");
            sw.WriteLine("4.001"); // Version
            sw.WriteLine(Count);
            foreach (CriteriaElement element in this)
            {
                element.Write(sw);
            }
        }

        internal void Read(XmlReader xmlReader)
        {
            if (xmlReader.IsEmptyElement) return;
            XmlReader subTree = xmlReader.ReadSubtree();
            subTree.Read();
            while (subTree.Read())
            {
                if (!subTree.IsStartElement() || subTree.IsEmptyElement || subTree.Name != "CriteriaElement") continue;
                var element = new CriteriaElement();
                element.Read(subTree);
                Add(element);
            }
            subTree.Close();
        }

        internal void Write(string name, XmlWriter xmlWriter)
        {
            xmlWriter.WriteStartElement(name);
            foreach (CriteriaElement element in this)
            {
                element.Write("CriteriaElement", xmlWriter);
            }
            xmlWriter.WriteEndElement();
        }
    }
}
