/*
 * Declares a COM-visible contract for one current database and its datasets. It covers creating,
 * opening, saving and closing the database. It also covers loading, opening and merging dataset
 * files, and exporting datasets to files, CSV or JSON.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;


namespace RSMinerve.DB
{
	[ComVisible(true)]
	[Description("IDatabaseService")]
	public interface IDatabaseService
	{
		event EventHandler DatabaseChanged;

		string DatabaseFileName { get; }

		Database Database { get; }

		Dataset LoadDataset(string filename);

		void SetDefaultTimeOffset(TimeSpan timeSpan);

		bool CanSaveDatabase { get; }

		void NewDatabase();

		void OpenDatabase(string filename);

		void SaveDatabase();

		void SaveAsDatabase(string filename,bool saveAsTextFile);

		void CloseDatabase();

		void OpenDatasets(string[] filenames, bool merge);

		/// <summary>
		/// The group and dataset arguments here and in MergeDatasets are passed by ref. An
		/// implementation may therefore replace the caller's instance rather than only change it.
		/// </summary>
		void OpenDatasetsIntoGroup(ref Group group, string[] filenames, bool merge);

		void MergeDatasets(ref Dataset dataset, string[] filenames, bool merge);

		void MergeDatasets(ref Dataset dataset, Dataset dataset2, bool merge);

		void ExportDataset(Dataset dataset);

		void ExportDatasetAs(Dataset dataset, string filename,bool saveAsTextFile);

		void ExportDatasetAs(Dataset dataset, string filename);

		bool HasDuplicatesInDataset(string[] filenames,Dataset dataset = null);

		void ExportCsvAs(Dataset dataset,string filename);

		void ExportJsonAs(Dataset dataset, string filename);

		void AddNewTimeSeriesSelection();
	}
}
