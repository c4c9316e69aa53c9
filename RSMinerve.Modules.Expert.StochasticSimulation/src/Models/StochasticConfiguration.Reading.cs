/*
 * Restores a saved stochastic-simulation configuration from XML into this object's properties and
 * into lists it already holds: object types, zones, series selections, parameters and initial
 * conditions. The input is first tried as a path or URI and then as XML markup; if neither parses,
 * nothing is changed. Each section is looked up under the RSStochastic root by XPath and applied
 * only when present. Saved entries only mark or update existing list items and never add new ones,
 * so those lists must be filled before this runs. The simulation-period values are found by tag
 * name anywhere in the document.
 */
using Microsoft.Practices.Prism.Mvvm;
using RSMinerve.RS;
using RSMinerve.RS.HydroObjects.Base;
using System;
using System.Xml;

namespace RSMinerve.Modules.Expert.StochasticSimulation.Models
{
    public partial class StochasticConfiguration : BindableBase
    {
        /// <summary>
        /// The argument may be a file path, a URI or raw XML text. Parse errors from Convert and
        /// Enum.Parse are not caught here, so a bad value stops the read and leaves all later
        /// sections untouched.
        /// </summary>
        private void ReadXMLinfo(string xml)
        {
            XmlDocument xmlDoc = new XmlDocument();
            // With no resolver, external resources referenced by the document, such as DTDs or
            // external entities, are not fetched while loading.
            xmlDoc.XmlResolver = null;

            try
            {
                // Load treats the string as a location, so XML markup passed in fails here and is
                // retried below as text.
                xmlDoc.Load(xml);
            }
            catch
            {
                try
                {
                    // LoadXml parses the same string as the document content itself.
                    xmlDoc.LoadXml(xml);
                }
                catch
                {
                    // Both attempts failed, so the method leaves every property as it was.
                    return;
                }
            }
            // The same variable holds each XPath query and, in the parameter sections, the text of
            // a count node.
            string s = "";
            XmlNodeList nodes;


            //Name
            s = "/RSStochastic/NAME";
            nodes = xmlDoc.SelectNodes(s);

            if (nodes.Count != 0)
            {
                // Only the first matching node is used; any further NAME elements are ignored.
                ConfigName = nodes[0].InnerText;
            }

            //Order
            s = "/RSStochastic/ORDER";
            nodes = xmlDoc.SelectNodes(s);

            if (nodes.Count != 0)
            {
                Order = nodes[0].InnerText;
            }

            //Number of simulations
            s = "/RSStochastic/SIMULATIONS";
            nodes = xmlDoc.SelectNodes(s);

            if (nodes.Count != 0)
            {
                // Convert.ToInt32 throws on text that is not an integer, which aborts the rest of
                // the read.
                Iterations = Convert.ToInt32(nodes[0].InnerText);
            }

            //Seed
            nodes = xmlDoc.SelectNodes("/RSStochastic/SEED");

            if (nodes.Count != 0)
            {
                Seed = Convert.ToInt32(nodes[0].InnerText);
            }

            //Saved selected Tree properties
            s = "/RSStochastic/OBJECTSTYPE/ITEM";
            // Each ITEM holds the name of an ObjectsType member, compared as text with each
            // object's Type.
            nodes = xmlDoc.SelectNodes(s);
            int i, j;

            if (nodes.Count != 0)
            {
                for (i = 0; i <= nodes.Count - 1; i++)
                {
                    for (j = 0; j <= mStochasticObjects.Count - 1; j++)
                    {
                        // Enum.GetName returns null for an undefined value, which never equals an
                        // item's text. Matching only sets IsSelected to true and never clears it,
                        // so objects selected before the call stay selected.
                        if (Enum.GetName(typeof(RS.HydroObjects.Base.ObjectsType), mStochasticObjects[j].Type) == nodes[i].InnerText)
                        {
                            mStochasticObjects[j].IsSelected = true;
                        }
                    }
                }
            }

            //Selected zones
            s = "/RSStochastic/SELECTEDZONES/ITEM";
            // Zones are matched by exact, case-sensitive string equality. Every zone whose name
            // matches is selected, and nothing is deselected.
            nodes = xmlDoc.SelectNodes(s);

            if (nodes.Count != 0)
            {
                for (i = 0; i <= nodes.Count - 1; i++)
                {
                    foreach (StochasticZones z in mStochasticZones)
                    {
                        if (z.Zone == nodes[i].InnerText)
                        {
                            z.IsSelected = true;
                        }
                    }
                }
            }


            //Current Selection
            s = "/RSStochastic/CURRENTSELECTION/NAME";
            nodes = xmlDoc.SelectNodes(s);

            // Stays 0 when no index is saved, but the current selection is only changed inside the
            // branch below.
            int itemSelectionIdx = 0;

            if (nodes.Count != 0)
            {
                // The current series is restored only when both NAME and INDEX are present.
                string selectionName = nodes[0].InnerText;
                s = "/RSStochastic/CURRENTSELECTION/INDEX";
                nodes = xmlDoc.SelectNodes(s);

                if (nodes.Count != 0)
                {
                    // The saved index must point at a series with the same saved name. For
                    // example, INDEX 2 with NAME "A" picks mSeriesSelection[2] only if it exists
                    // and is named "A"; otherwise the first series is used.
                    itemSelectionIdx = Convert.ToInt32(nodes[0].InnerText);

                    // An index outside the current list falls back to the first series as well.
                    if (itemSelectionIdx >= 0 && itemSelectionIdx < mSeriesSelection.Count && mSeriesSelection[itemSelectionIdx].Name == selectionName)
                    {
                        mCurrentSelecion = mSeriesSelection[itemSelectionIdx];
                    }
                    else
                    {
                        // Reading element 0 requires mSeriesSelection to hold at least one series.
                        mCurrentSelecion = mSeriesSelection[0];
                    }

                }
            }


            //Parameters
            s = "/RSStochastic/PARAMETERS";
            // Every parameter is deselected first, so one the file does not list ends up
            // unselected even if it was selected before.
            for (j = 0; j <= mStochasticParameters.Count - 1; j++)
            {

                mStochasticParameters[j].IsSelected = false;
            }

            nodes = xmlDoc.SelectNodes(s);

            if (nodes.Count != 0)
            {

                // NUMPARAM gives how many parameters to read. Without it, no parameter is
                // restored, even though all were already deselected above.
                s = "/RSStochastic/PARAMETERS/NUMPARAM";

                nodes = xmlDoc.SelectNodes(s);

                if (nodes.Count != 0)
                {
                    s = nodes[0].InnerXml;
                    // The loop pairs fields by position. For parameter i, each field is the i-th
                    // node of that kind across all PARAMETER elements, so a PARAMETER missing a
                    // child shifts later values onto the wrong parameter. A count larger than any
                    // child list makes nodes[i] null, and reading it throws.
                    int numpar = Convert.ToInt32(s);

                    for (i = 0; i <= numpar - 1; i++)
                    {
                        s = "/RSStochastic/PARAMETERS/PARAMETER/ISSELECTED";
                        // The full node list is fetched again on each pass and indexed by i.
                        nodes = xmlDoc.SelectNodes(s);
                        bool issel = false;

                        if (nodes.Count != 0)
                        {
                            // The comparison is exact and case-sensitive against "True", the text
                            // bool.ToString writes, so "true" or "1" reads as false.
                            if (nodes[i].InnerXml == "True")
                            {
                                issel = true;
                            }
                            else
                            {
                                issel = false;
                            }
                        }

                        s = "/RSStochastic/PARAMETERS/PARAMETER/MODEL";
                        nodes = xmlDoc.SelectNodes(s);
                        string ptype = "";

                        if (nodes.Count != 0)
                        {
                            // The model type is kept as text and later compared with the string
                            // form of each parameter's Tipo.
                            ptype = nodes[i].InnerXml;
                        }

                        s = "/RSStochastic/PARAMETERS/PARAMETER/NAME";
                        nodes = xmlDoc.SelectNodes(s);
                        string pname = "";

                        if (nodes.Count != 0)
                        {
                            pname = nodes[i].InnerXml;
                        }

                        s = "/RSStochastic/PARAMETERS/PARAMETER/MIN";
                        nodes = xmlDoc.SelectNodes(s);
                        string pmin = "";

                        if (nodes.Count != 0)
                        {
                            // Minimum, maximum and initial value stay as raw strings and are
                            // copied to the parameter unparsed.
                            pmin = nodes[i].InnerXml;
                        }

                        s = "/RSStochastic/PARAMETERS/PARAMETER/MAX";
                        nodes = xmlDoc.SelectNodes(s);
                        string pmax = "";

                        if (nodes.Count != 0)
                        {
                            pmax = nodes[i].InnerXml;
                        }

                        s = "/RSStochastic/PARAMETERS/PARAMETER/RANDOM";
                        nodes = xmlDoc.SelectNodes(s);
                        bool israndom = false;

                        if (nodes.Count != 0)
                        {
                            if (nodes[i].InnerXml == "True")
                            {
                                israndom = true;
                            }
                            else
                            {
                                israndom = false;
                            }
                        }

                        s = "/RSStochastic/PARAMETERS/PARAMETER/FROMMODEL";
                        nodes = xmlDoc.SelectNodes(s);
                        bool fromModel = false;

                        if (nodes.Count != 0)
                        {
                            if (nodes[i].InnerXml == "True")
                            {
                                fromModel = true;
                            }
                            else
                            {
                                fromModel = false;
                            }
                        }

                        s = "/RSStochastic/PARAMETERS/PARAMETER/INITIALVALUE";
                        nodes = xmlDoc.SelectNodes(s);
                        string pInitialValue = "";

                        if (nodes.Count != 0)
                        {
                            pInitialValue = nodes[i].InnerXml;
                        }

                        s = "/RSStochastic/PARAMETERS/PARAMETER/DIFFERENTZONES";
                        nodes = xmlDoc.SelectNodes(s);
                        bool differentZones = false;

                        if (nodes.Count != 0)
                        {
                            if (nodes[i].InnerXml == "True")
                            {
                                differentZones = true;
                            }
                            else
                            {
                                differentZones = false;
                            }
                        }

                        // A parameter matches only if both its Tipo text and its Name equal the
                        // saved ones. Every matching entry receives all seven values, and a saved
                        // parameter with no match is dropped without error.
                        for (j = 0; j <= mStochasticParameters.Count - 1; j++)
                        {
                            // Appending "" turns Tipo into its string form, so an enum member
                            // compares by name.
                            if (mStochasticParameters[j].Tipo + "" == ptype && mStochasticParameters[j].Name == pname)
                            {
                                mStochasticParameters[j].IsSelected = issel;
                                mStochasticParameters[j].CustomMinValue = pmin;
                                mStochasticParameters[j].CustomMaxValue = pmax;
                                mStochasticParameters[j].IsRandom = israndom;
                                mStochasticParameters[j].FromModel = fromModel;
                                mStochasticParameters[j].InitialValue = pInitialValue;
                                mStochasticParameters[j].DifferentZones = differentZones;
                            }
                        }

                    }

                }

            }


            //InitialConditions
            s = "/RSStochastic/INITIALCONDITIONS";
            // Initial conditions are reset the same way as parameters, so only those listed in the
            // file can end up selected.
            for (j = 0; j <= mStochasticIC.Count - 1; j++)
            {
                mStochasticIC[j].IsSelected = false;
            }

            nodes = xmlDoc.SelectNodes(s);

            if (nodes.Count != 0)
            {

                // NUMIC plays the same role for initial conditions as NUMPARAM does for
                // parameters.
                s = "/RSStochastic/INITIALCONDITIONS/NUMIC";

                nodes = xmlDoc.SelectNodes(s);

                if (nodes.Count != 0)
                {
                    s = nodes[0].InnerXml;
                    // The i-th node of each INITIALCONDITION child is read for condition i. The
                    // same rules apply: fields pair up by position, and a count above the number
                    // of child nodes throws on a null node.
                    int numic = Convert.ToInt32(s);

                    for (i = 0; i <= numic - 1; i++)
                    {
                        s = "/RSStochastic/INITIALCONDITIONS/INITIALCONDITION/ISSELECTED";
                        nodes = xmlDoc.SelectNodes(s);
                        bool issel = false;

                        if (nodes.Count != 0)
                        {
                            // Only the exact text "True" counts as selected.
                            if (nodes[i].InnerXml == "True")
                            {
                                issel = true;
                            }
                            else
                            {
                                issel = false;
                            }
                        }

                        s = "/RSStochastic/INITIALCONDITIONS/INITIALCONDITION/MODEL";
                        nodes = xmlDoc.SelectNodes(s);
                        string ptype = "";

                        if (nodes.Count != 0)
                        {
                            ptype = nodes[i].InnerXml;
                        }

                        s = "/RSStochastic/INITIALCONDITIONS/INITIALCONDITION/NAME";
                        nodes = xmlDoc.SelectNodes(s);
                        string pname = "";

                        if (nodes.Count != 0)
                        {
                            pname = nodes[i].InnerXml;
                        }

                        s = "/RSStochastic/INITIALCONDITIONS/INITIALCONDITION/MIN";
                        nodes = xmlDoc.SelectNodes(s);
                        string pmin = "";

                        if (nodes.Count != 0)
                        {
                            // Bounds are copied as strings, unparsed, like the parameter bounds.
                            pmin = nodes[i].InnerXml;
                        }

                        s = "/RSStochastic/INITIALCONDITIONS/INITIALCONDITION/MAX";
                        nodes = xmlDoc.SelectNodes(s);
                        string pmax = "";

                        if (nodes.Count != 0)
                        {
                            pmax = nodes[i].InnerXml;
                        }

                        s = "/RSStochastic/INITIALCONDITIONS/INITIALCONDITION/RANDOM";
                        nodes = xmlDoc.SelectNodes(s);
                        bool israndom = false;

                        if (nodes.Count != 0)
                        {
                            if (nodes[i].InnerXml == "True")
                            {
                                israndom = true;
                            }
                            else
                            {
                                israndom = false;
                            }
                        }

                        s = "/RSStochastic/INITIALCONDITIONS/INITIALCONDITION/FROMMODEL";
                        nodes = xmlDoc.SelectNodes(s);
                        bool fromModel = false;

                        if (nodes.Count != 0)
                        {
                            if (nodes[i].InnerXml == "True")
                            {
                                fromModel = true;
                            }
                            else
                            {
                                fromModel = false;
                            }
                        }

                        s = "/RSStochastic/INITIALCONDITIONS/INITIALCONDITION/INITIALVALUE";
                        nodes = xmlDoc.SelectNodes(s);
                        string pInitialValue = "";

                        if (nodes.Count != 0)
                        {
                            pInitialValue = nodes[i].InnerXml;
                        }

                        s = "/RSStochastic/INITIALCONDITIONS/INITIALCONDITION/DIFFERENTZONES";
                        nodes = xmlDoc.SelectNodes(s);
                        bool differentZones = false;

                        if (nodes.Count != 0)
                        {
                            if (nodes[i].InnerXml == "True")
                            {
                                differentZones = true;
                            }
                            else
                            {
                                differentZones = false;
                            }
                        }

                        for (j = 0; j <= mStochasticIC.Count - 1; j++)
                        {
                            // Matching uses the Tipo text and the Name, and every matching initial
                            // condition is updated.
                            if (mStochasticIC[j].Tipo + "" == ptype && mStochasticIC[j].Name == pname)
                            {
                                mStochasticIC[j].IsSelected = issel;
                                mStochasticIC[j].CustomMinValue = pmin;
                                mStochasticIC[j].CustomMaxValue = pmax;
                                mStochasticIC[j].IsRandom = israndom;
                                mStochasticIC[j].FromModel = fromModel;
                                mStochasticIC[j].InitialValue = pInitialValue;
                                mStochasticIC[j].DifferentZones = differentZones;
                            }
                        }
                    }
                }
            }

            //Simulation period
            s = "TIMES";

            // The existence of TIMES only gates this section. The lookups below search the whole
            // document by tag name, so a START or END element anywhere in the file is picked up,
            // not only one inside TIMES.
            nodes = xmlDoc.GetElementsByTagName(s);

            if (nodes.Count != 0)
            {
                s = "START";
                nodes = xmlDoc.GetElementsByTagName(s);

                if (nodes.Count != 0)
                {
                    // Convert.ToDateTime parses with the current culture, so a saved date reads
                    // correctly only if its format fits that culture.
                    mDateStart = Convert.ToDateTime(nodes[0].InnerXml);
                }

                s = "END";
                nodes = xmlDoc.GetElementsByTagName(s);

                if (nodes.Count != 0)
                {
                    // Like the start date, the end date is written to the field directly, and
                    // nothing checks that it falls after the start.
                    mDateEnd = Convert.ToDateTime(nodes[0].InnerXml);
                }

                s = "SIMTIMETYPE";
                nodes = xmlDoc.GetElementsByTagName(s);

                if (nodes.Count != 0)
                {
                    // Enum.Parse throws if the saved time type name is not a member of DtUnitEnum,
                    // leaving the remaining time settings unread.
                    CurrentDtType = (DtUnitEnum)Enum.Parse(typeof(DtUnitEnum), nodes[0].InnerXml);
                }

                s = "SIMULATIONTS";
                nodes = xmlDoc.GetElementsByTagName(s);

                if (nodes.Count != 0)
                {
                    // The integer step value is assigned after its time unit has been read.
                    CustomDt = Convert.ToInt32(nodes[0].InnerXml);
                }

                s = "RECTIMETYPE";
                nodes = xmlDoc.GetElementsByTagName(s);

                if (nodes.Count != 0)
                {
                    // Enum.Parse here is case-sensitive, so the saved recording unit must match a
                    // DtUnitEnum member name exactly.
                    CurrentDtSaveType = (DtUnitEnum)Enum.Parse(typeof(DtUnitEnum), nodes[0].InnerXml);
                }

                s = "RECORDINGTS";
                nodes = xmlDoc.GetElementsByTagName(s);

                if (nodes.Count != 0)
                {
                    // A non-integer recording step throws, leaving only this value unset because
                    // it is read last.
                    CustomDtSave = Convert.ToInt32(nodes[0].InnerXml);
                }
            }

        }

    }
}
