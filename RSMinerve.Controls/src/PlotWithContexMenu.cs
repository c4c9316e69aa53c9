using System.Globalization;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using OxyPlot.Series;
using OxyPlot.Wpf;

namespace RSMinerve.Controls
{
    /// <summary>
    /// A plot view with a context menu that copies the plotted data to the clipboard or exports it
    /// to a text file: one block per series, its title and then one "x;y" line per point.
    /// </summary>
    public class PlotWithContexMenu : PlotView
    {
        public PlotWithContexMenu()
        {
            var copy = new MenuItem { Header = "Copy" };
            copy.Click += (s, e) => { var text = GetText(); if (text.Length > 0) Clipboard.SetText(text); };
            var export = new MenuItem { Header = "Export..." };
            export.Click += (s, e) => Export();
            ContextMenu = new ContextMenu();
            ContextMenu.Items.Add(copy);
            ContextMenu.Items.Add(export);
        }

        /// <summary>
        /// The data of the model's point series; empty when there is no model.
        /// </summary>
        public string GetText()
        {
            var text = new StringBuilder();
            if (Model == null)
                return string.Empty;
            foreach (var series in Model.Series)
            {
                if (!(series is DataPointSeries pointSeries))
                    continue;
                text.AppendLine(pointSeries.Title);
                foreach (var point in pointSeries.Points)
                    text.AppendLine(point.X.ToString(CultureInfo.InvariantCulture) + ";" + point.Y.ToString(CultureInfo.InvariantCulture));
                text.AppendLine();
            }
            return text.ToString();
        }

        private void Export()
        {
            var dialog = new SaveFileDialog { Filter = "CSV file (*.csv)|*.csv|Text file (*.txt)|*.txt", FileName = Model?.Title ?? "Plot" };
            if (dialog.ShowDialog() == true)
                File.WriteAllText(dialog.FileName, GetText());
        }
    }
}
