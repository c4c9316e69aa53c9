/*
 * Writes one Excel worksheet for the given hydro objects of one type. The header row holds the
 * model description, "Zone", each parameter's long name and each series description. Below it,
 * each object gets one row with its description, zone, parameter values and series strings. The
 * headers are taken from the first object, so every object is expected to have the same parameter
 * and series order. Each block is written in one range assignment, and COM errors go to
 * Debugger.Break so the write continues.
 */
using log4net;
using log4net.Appender;
using log4net.Core;
using log4net.Repository.Hierarchy;
using Microsoft.Office.Interop.Excel;
using Microsoft.Practices.Prism.Mvvm;
using RSMinerve.Base;
using RSMinerve.RS.HydroObjects;
using RSMinerve.RS.HydroObjects.Base;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.Diagnostics.Contracts;
using System.IO.Compression;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security;

namespace RSMinerve.RS
{
    [Export]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public partial class RSModel : BindableBase
    {
        #region Methods
        private void WriteParameterWorksheet(Worksheet worksheet, ObjectsType type, Model model, List<HydroObject> hydroObjects)
        {
            worksheet.Name = type.ToString();
            // hydroObjects must hold at least one object, or First() throws.
            var names = hydroObjects.First().Parameters.Select(p => p.LongName).ToList();
            int nbParams = names.Count;
            int nbSeries = hydroObjects.First().Series.Count;
            if (nbSeries>0)
                names.AddRange(hydroObjects.First().Series.Select(s=> s.Description).ToList());

            int nbObjects = hydroObjects.Count;
            // These inserts shift the parameter names right, so with 2 parameters and 1 series the
            // header fills columns 1 to 5.
            names.Insert(0, model.Description);
            names.Insert(1, "Zone");
            string[] range = names.ToArray();

            var names2 = new string[nbObjects, 2];
            for (int i = 0; i < nbObjects; i++)
            {
                names2[i, 0] = hydroObjects[i].Description;
                names2[i, 1] = hydroObjects[i].Zone;
            }

            try
            {
                // The range width nbParams + nbSeries + 2 must match the length of range, or the
                // header cells will not line up.
                worksheet.Range[worksheet.Cells[1, 1], worksheet.Cells[1, nbParams + nbSeries + 2]].Value = range;
                worksheet.Range[worksheet.Cells[2, 1], worksheet.Cells[nbObjects + 1, 2]].Value = names2;
            }
            catch (COMException)
            {
                Debugger.Break();
            }

            if ((nbParams + nbSeries) > 0)
            {
                // Filling these arrays first lets each block go to Excel in a single COM call
                // instead of one call per cell.
                var parameters = new double[nbObjects, nbParams];
                var series = new string[nbObjects, nbSeries];
                for (int i = 0; i < nbObjects; i++)
                {
                    for (int j = 0; j < nbParams; j++)
                        parameters[i, j] = hydroObjects[i].Parameters[j].Value;

                    for (int j = 0; j < nbSeries; j++)
                        series[i, j] = hydroObjects[i].Series[j].ToString();
                }

                if (nbParams>0)
                {
                    try
                    {
                        // Parameters fill columns 3 to nbParams + 2, starting at row 2 under the
                        // header.
                        worksheet.Range[worksheet.Cells[2, 3], worksheet.Cells[nbObjects + 1, nbParams + 2]].Value = parameters;
                    }
                    catch (COMException)
                    {
                        Debugger.Break();
                    }
                }

                if (nbSeries>0)
                    try
                    {
                        // Series begin right after the parameters; with 2 parameters they start in
                        // column 5.
                        worksheet.Range[worksheet.Cells[2, nbParams + 3], worksheet.Cells[nbObjects + 1, nbParams + nbSeries + 2]].Value = series;
                    }
                    catch (COMException)
                    {
                        Debugger.Break();
                    }
            }


        }
        #endregion
    }
}
