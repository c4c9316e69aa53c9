/*
 * Keeps one current Database and moves it, or separate Dataset objects, between memory and files.
 * The structure goes to an XML file (.dbx or .dsx) through XmlSerializer. The points go to a
 * companion values file, either binary (.dbb/.dsb, through TimeSeriesCompactor) or tab-separated
 * text (.dbt/.dst); datasets can also be single CSV or JSON files. Opening reads the XML first and
 * then fills each sensor from whichever companion exists, binary first. Saving writes the values
 * file, deletes the other variant, then writes the XML and records file sizes. Imports check that
 * files share one time offset, and PostProcessingDataset merges or renames colliding sensors;
 * every swap of the current database goes through SetDatabase.
 */
using Newtonsoft.Json;
using RSMinerve.Base;
using RSMinerve.Base.Converters;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Serialization;

namespace RSMinerve.DB
{
	/// <summary>
	/// Exported through MEF as one shared IDatabaseService per container and made visible to COM
	/// without a generated class interface, so COM clients reach it through the interfaces it
	/// implements.
	/// </summary>
	[ComVisible(true)]
	[ClassInterface(ClassInterfaceType.None)]
	[Export(typeof(IDatabaseService))]
	[PartCreationPolicy(CreationPolicy.Shared)]
	public sealed class DatabaseService : IDatabaseService
	{
		#region Field(s)
		/// <summary>
		/// Layout of the date on each value line of the .dbt and .dst text values files:
		/// day.month.year, then hours:minutes:seconds.
		/// </summary>
		private const string timeSeriesDatetimeFormat = "dd.MM.yyyy HH:mm:ss";
		/// <summary>
		/// The .dbx holds the database XML; its values sit beside it in a .dbb (binary) or .dbt
		/// (text) file with the same base name, found with Path.ChangeExtension.
		/// </summary>
		private const string strDatabaseExtension = ".dbx";
		private const string strDatabaseBinaryExtension = ".dbb";
		private const string strDatabaseTextExtension = ".dbt";
		/// <summary>
		/// Dataset counterparts of the three database extensions: .dsx XML with .dsb binary or .dst
		/// text values.
		/// </summary>
		private const string strDatasetExtension = ".dsx";
		private const string strDatasetBinaryExtension = ".dsb";
		private const string strDatasetTextExtension = ".dst";
		/// <summary>
		/// CSV and JSON datasets keep structure and values in one file, so they have no companion
		/// values file.
		/// </summary>
		private const string strCsvExtension = ".csv";
		private const string strJsonExtension = ".json";

		/// <summary>
		/// The database the interface members work on; null before NewDatabase or OpenDatabase and
		/// after CloseDatabase. Replace it only through SetDatabase so the selection handlers and
		/// DefaultTimeOffset stay in step.
		/// </summary>
		private Database currentDatabase = null;

		/// <summary>
		/// Guards only adding and removing DatabaseChanged subscribers; OnDatabaseChanged raises
		/// the event without taking it.
		/// </summary>
		private readonly object objectLock = new object();

		/// <summary>
		/// Created once per service instance and reused for every XML load and save, since building
		/// an XmlSerializer is costly.
		/// </summary>
		private readonly XmlSerializer dbSerializer = new XmlSerializer(typeof(Database));
		private readonly XmlSerializer dsSerializer = new XmlSerializer(typeof(Dataset));

		#endregion Field(s)

		#region Event

		private event EventHandler DatabaseChangedEvent;

		/// <summary>
		/// Subscriptions to the interface event are stored in DatabaseChangedEvent under
		/// objectLock; OnDatabaseChanged is the only place that raises it.
		/// </summary>
		event EventHandler IDatabaseService.DatabaseChanged
		{
			add
			{
				lock (objectLock)
				{
					DatabaseChangedEvent += value;
				}
			}
			remove
			{
				lock (objectLock)
				{
					DatabaseChangedEvent -= value;
				}
			}
		}

		#endregion  Event

		#region Properties

		/// <summary>
		/// Offset used when no file supplies one. It is stored in application settings as a UTC
		/// string such as "+02:00", so each get parses it and each set formats it again;
		/// SetDatabase also writes it.
		/// </summary>
		internal static TimeSpan DefaultTimeOffset
		{
			get => UTCStringToTimeOffset(Properties.Settings.Default.UTC);
			set => Properties.Settings.Default.UTC = TimeOffsetToUTCString(value);
		}

		Database IDatabaseService.Database
		{
			get => currentDatabase;
		}

		string IDatabaseService.DatabaseFileName
		{
			// Empty string, not null, when no database is open.
			get => (currentDatabase != null ? currentDatabase.FileName : string.Empty);
		}

		/// <summary>
		/// True only with an open database that has unsaved changes; SetDatabase and every save
		/// clear IsDirty.
		/// </summary>
		bool IDatabaseService.CanSaveDatabase
		{
			get => (currentDatabase != null && currentDatabase.IsDirty);
		}

		#endregion Properties

		#region Constructor(s)

		/// <summary>
		/// The constructor MEF uses; no database is open until NewDatabase or OpenDatabase is
		/// called.
		/// </summary>
		[ImportingConstructor()]
		public DatabaseService()
		{ }

		/// <summary>
		/// Goes through SetDatabase so the given database gets its selection handlers and its
		/// offset becomes DefaultTimeOffset.
		/// </summary>
		public DatabaseService(Database database)
		{
			SetDatabase(database);
		}

		#endregion Constructor(s)

		#region Method(s)

		#region Interface Methods

		/// <summary>
		/// Changes the stored setting only, not the offset of the current database.
		/// </summary>
		public void SetDefaultTimeOffset(TimeSpan timeSpan)
		{
			DefaultTimeOffset = timeSpan;
		}

		/// <summary>
		/// Parses "hh:mm" with the sign on the hours, e.g. "+02:00" gives 2 h 0 min. A null string,
		/// a missing colon or non-numeric parts fail inside the try and surface as one
		/// InvalidOperationException naming the input.
		/// </summary>
		public static TimeSpan UTCStringToTimeOffset(string value)
		{
			string[] utcAsTab = value?.Split(':');

			try
			{
				return new TimeSpan(0, Convert.ToInt32(utcAsTab[0]), Convert.ToInt32(utcAsTab[1]), 0);
			}
			catch (Exception ex)
			{
				throw new InvalidOperationException(string.Format("UTC string '{0}' is not a valid timezone", value), ex);
			}
		}

		public static string TimeOffsetToUTCString(TimeSpan timeOffset)
		{
			// Signed two-digit hours and two-digit minutes: 2 h gives "+02:00", and zero gives
			// "+00:00" because the first section of the custom format also covers zero.
			return string.Format("{0:+00;-00}:{1:00}", timeOffset.Hours, timeOffset.Minutes);
		}

		/// <summary>
		/// Reads one dataset file and returns it without touching the current database. The
		/// extension is compared as written, so only lowercase .dsx, .txt, .csv and .json reach a
		/// case. Every failure, including the format errors thrown inside, is wrapped again with
		/// the file name.
		/// </summary>
		Dataset IDatabaseService.LoadDataset(string filename)
		{
			try
			{
				string strExtension = Path.GetExtension(filename);
				string strExceptionMsg = string.Format("File format of '{0}' is not valid", filename);

				Dataset newDataset;
				switch (strExtension)
				{
					case strDatasetExtension:
						newDataset = DatasetDeserialize(filename);
						if (newDataset == null)
						{
							throw new InvalidOperationException(strExceptionMsg);
						}
						// The .dsx holds only structure; the points come from the .dsb or .dst
						// beside it, and that call also sets DataFormat.
						OpenTimeSeries(newDataset);
						break;

					case ".txt":
					case strCsvExtension:
						// .txt and .csv are parsed alike; stations are added as parsed, with no
						// merging or renaming of repeated station and sensor pairs.
						newDataset = new Dataset
						{
							FileName = filename,
							Name = Path.GetFileNameWithoutExtension(filename),
							DataFormat = FileFormatEnum.CSV
						};
						foreach (Station station in GetStationsFromCsv(filename))
						{
							newDataset.Stations.Add(station);
						}
						break;
					case strJsonExtension:
						newDataset = DatasetFromJson(filename);
						if (newDataset == null)
						{
							throw new InvalidOperationException(strExceptionMsg);
						}
						break;

					default:
						throw new InvalidOperationException(strExceptionMsg);
				}

				// Sizes are measured after DataFormat is final, because both helpers pick the file
				// to measure from it.
				ResetDatasetDataFileSize(ref newDataset);
				ResetDatasetXmlFileSize(ref newDataset);

				return newDataset;
			}
			catch (Exception ex)
			{
				throw new InvalidOperationException(string.Format("Failed to load dataset '{0}'", filename), ex);
			}
		}

		void IDatabaseService.NewDatabase()
		{
			SetDatabase(new Database());
		}

		/// <summary>
		/// The new database is built completely before SetDatabase swaps it in, so a failure at any
		/// step leaves the current database as it was. The rethrown message repeats the inner
		/// message.
		/// </summary>
		void IDatabaseService.OpenDatabase(string fileName)
		{
			try
			{
				Database newDatabase = DatabaseDeserialize(fileName);

				if (newDatabase.Groups.Any(gp => gp.Datasets.Any(ds => ds.TimeOffset != newDatabase.TimeOffset)))
				{
					newDatabase.TimeOffset = newDatabase.TimeOffset;
				}

				// Fills points from the .dbb or .dbt beside the .dbx; with neither present the
				// points stay as read from the XML.
				OpenTimeSeries(newDatabase);

				foreach (var group in newDatabase.Groups)
				{
					foreach (var dataset in group.Datasets)
					{
						// Called only after the values are loaded, so each dataset sees its full
						// points.
						dataset.RefreshDataInput();
					}
				}

				ResetDatabaseXmlFileSize(ref newDatabase);
				ResetDatabaseDataFileSize(ref newDatabase);

				SetDatabase(newDatabase);
			}
			catch (Exception ex)
			{
				throw new InvalidOperationException(string.Format("Failed to open database '{0}', {1}", fileName, ex.Message), ex);
			}
		}

		/// <summary>
		/// Keeps the values format already on disk: binary if a .dbb exists beside the file, else
		/// text if a .dbt exists. When neither exists nothing is written and IsDirty stays set.
		/// Assumes a database is open.
		/// </summary>
		void IDatabaseService.SaveDatabase()
		{
			// Is database valid?
			if (!IsValidFilename(currentDatabase.FileName))
				throw new InvalidOperationException(string.Format("Database filename is not valid '{0}'", currentDatabase.FileName));

			if (File.Exists(Path.ChangeExtension(currentDatabase.FileName, strDatabaseBinaryExtension)))
			{
				SaveDatabase(false);
			}
			else if (File.Exists(Path.ChangeExtension(currentDatabase.FileName, strDatabaseTextExtension)))
			{
				SaveDatabase(true);
			}
		}

		/// <summary>
		/// Validation accepts .dsx, .dbx, .csv or .json names, and the extension is then forced to
		/// .dbx, e.g. "model.csv" becomes "model.dbx". The values are written beside it in binary
		/// or text form, and the other form is deleted.
		/// </summary>
		void IDatabaseService.SaveAsDatabase(string filename, bool saveAsTextFile)
		{
			// Is database valid?
			if (!IsValidFilename(filename))
				throw new InvalidOperationException(string.Format("Database filename is not valid database '{0}'", currentDatabase.FileName));

			currentDatabase.FileName = filename;

			// Ajoute l''extension à la fin du filename
			if (Path.HasExtension(currentDatabase.FileName))
			{
				if (Path.GetExtension(currentDatabase.FileName) != strDatabaseExtension)
				{
					currentDatabase.FileName = Path.ChangeExtension(currentDatabase.FileName, strDatabaseExtension);
				}
			}
			else
			{
				currentDatabase.FileName += strDatabaseExtension;
			}
			SaveDatabase(saveAsTextFile);

			// SaveDatabase has already cleared the flag and raised DatabaseChanged once; both are
			// repeated here.
			currentDatabase.IsDirty = false;

			OnDatabaseChanged();
		}

		void IDatabaseService.CloseDatabase()
		{
			SetDatabase(null);
		}

		/// <summary>
		/// Replaces the current database with a new one holding a single new group of the given
		/// files. The .dsx and .json files must all share the first one's time offset; CSV files
		/// take no part in that check. Validation errors are wrapped once and thrown before
		/// anything is replaced.
		/// </summary>
		void IDatabaseService.OpenDatasets(string[] filenames, bool merge)
		{
			TimeSpan? timeOffset = null;
			List<Dataset> datasets = new List<Dataset>();
			List<string> dssFilenames = null;
			try
			{
				dssFilenames = new List<string>();
				foreach (string filename in filenames)
				{
					Dataset newDataset = null;

					// Extensions are lowercased here, so .DSX or .Csv are read too; any other
					// extension creates no dataset and the file is skipped.
					switch (Path.GetExtension(filename).ToLower())
					{
						case strDatasetExtension:
							newDataset = DatasetDeserialize(filename);

							if (timeOffset == null)
							{
								timeOffset = newDataset.TimeOffset;
							}

							if (newDataset.TimeOffset == timeOffset)
							{
								datasets.Add(newDataset);
							}
							else
							{
								// Mismatched files are only collected, so every file is read
								// before the single error below.
								dssFilenames.Add(filename);
							}
							break;

						case ".txt":
						case strCsvExtension:
							newDataset = new Dataset
							{
								FileName = filename,
								Name = Path.GetFileNameWithoutExtension(filename),
								DataFormat = FileFormatEnum.CSV
							};

							// The new, empty dataset is the target, which lets
							// PostProcessingDataset regroup the CSV columns. Columns with the same
							// station, sensor and category are merged when merge is set and units
							// match; otherwise later ones get a station name such as "A_(1)".
							this.PostProcessingDataset(ref newDataset, GetStationsFromCsv(filename), merge);

							datasets.Add(newDataset);
							break;

						case strJsonExtension:
							newDataset = DatasetFromJson(filename);

							if (timeOffset == null)
							{
								timeOffset = newDataset.TimeOffset;
							}

							if (newDataset.TimeOffset == timeOffset)
							{
								datasets.Add(newDataset);
							}
							else
							{
								dssFilenames.Add(filename);
							}
							break;
					}
				}

				if (dssFilenames.Any())
				{
					dssFilenames.Clear();
					datasets.Clear();
					throw new InvalidOperationException(string.Format("Failed to import datasets, the timezones are incompatible. Update the UTC value of the {0} file", strDatasetExtension));
				}
			}
			catch (Exception ex)
			{
				throw new InvalidOperationException(string.Format("Failed to open dataset(s), {0}", ex.Message), ex);
			}

			Database newDb = new Database
			{
				TimeOffset = timeOffset ?? DefaultTimeOffset
			};
			Group gp = new Group();
			newDb.Groups.Add(gp);

			foreach (Dataset dataset in datasets)
			{
				Dataset ds = dataset;
				// A .dsx dataset still has no points at this stage; CSV and JSON datasets already
				// hold theirs.
				if (Path.GetExtension(ds.FileName).ToLower() == strDatasetExtension)
				{
					this.OpenTimeSeries(ds);
				}
				this.PostProcessingDataset(ref ds, null, merge);

				dataset.RefreshDataInput();

				ResetDatasetDataFileSize(ref ds);
				ResetDatasetXmlFileSize(ref ds);

				gp.Datasets.Add(dataset);
			}

			// Swapped in last, after every dataset is complete; this also writes the new offset
			// into DefaultTimeOffset.
			SetDatabase(newDb);
		}

		/// <summary>
		/// Adds datasets to a group of the open database. If the database already holds any
		/// dataset, its offset is the reference and cannot change; otherwise the first file read
		/// sets it. Extensions are compared case-insensitively, .txt is not read, and unknown files
		/// are skipped. Errors are not wrapped and file sizes are not recomputed.
		/// </summary>
		void IDatabaseService.OpenDatasetsIntoGroup(ref Group group, string[] filenames, bool merge)
		{
			List<Dataset> datasets = new List<Dataset>();
			List<Dataset> dssDatasets = new List<Dataset>();
			TimeSpan? timeOffset = null;
			bool bOffsetAlreadySet = false;

			// Any existing dataset fixes the reference, so all datasets of the database end up
			// with one offset.
			if (currentDatabase.Groups.Any(x => x.Datasets.Any()))
			{
				timeOffset = currentDatabase.TimeOffset;
				bOffsetAlreadySet = true;
			}

			foreach (string filename in filenames)
			{
				Dataset newDataset = null;
				switch (Path.GetExtension(filename).ToLower())
				{
					case strDatasetExtension:
						newDataset = DatasetDeserialize(filename);
						break;

					case strCsvExtension:
						newDataset = new Dataset
						{
							FileName = filename,
							Name = Path.GetFileNameWithoutExtension(filename),
							DataFormat = FileFormatEnum.CSV
						};
						this.PostProcessingDataset(ref newDataset, GetStationsFromCsv(filename), merge);
						break;

					case strJsonExtension:
						newDataset = DatasetFromJson(filename);
						break;
				}

				if (newDataset != null)
				{
					// FileName is forced to the path given, which OpenTimeSeries below uses to
					// find the companion values file.
					newDataset.FileName = filename;

					if (timeOffset == null)
					{
						timeOffset = newDataset.TimeOffset;
						datasets.Add(newDataset);
					}
					else if (timeOffset.Value != newDataset.TimeOffset)
					{
						// A mismatch is only collected here; the error is thrown after all files
						// are read.
						dssDatasets.Add(newDataset);
					}
					else
					{
						datasets.Add(newDataset);
					}
				}
			}

			if (dssDatasets.Any())
			{
				dssDatasets.Clear();
				datasets.Clear();
				// The message names the required UTC value only when the reference came from the
				// database, e.g. an offset of 1 h gives "UTC+01:00".
				throw timeOffset == null || !bOffsetAlreadySet
					? new InvalidOperationException("Failed to import datasets, the timezones are incompatible. Check the UTC value of the .dsx files")
					: new InvalidOperationException(string.Format("Failed to import dataset(s), time zone should be UTC{0:+00;-00}:{1:00}", timeOffset.Value.Hours, timeOffset.Value.Minutes));
			}

			if (timeOffset != null)
			{
				// Reached only when every file passed, so a rejected import leaves the database
				// offset as it was.
				currentDatabase.TimeOffset = timeOffset.Value;
			}

			foreach (Dataset dataset in datasets)
			{
				Dataset ds = dataset;
				if (Path.GetExtension(dataset.FileName).ToLower() == strDatasetExtension)
				{
					this.OpenTimeSeries(ds);
				}

				ds.RefreshDataInput();

				group.Datasets.Add(ds);
			}
		}

		/// <summary>
		/// Merges the stations of every readable file into an existing dataset instead of adding
		/// new datasets. The offset rule is the same as in OpenDatasetsIntoGroup. CSV files are
		/// first regrouped on their own, so repeats inside one CSV are settled before the merge
		/// into the target.
		/// </summary>
		void IDatabaseService.MergeDatasets(ref Dataset dataset, string[] filenames, bool merge)
		{
			List<Dataset> datasets = new List<Dataset>();
			List<Dataset> dssDatasets = new List<Dataset>();
			TimeSpan? timeOffset = null;
			bool bOffsetAlreadySet = false;

			if (currentDatabase.Groups.Any(x => x.Datasets.Any()))
			{
				timeOffset = currentDatabase.TimeOffset;
				bOffsetAlreadySet = true;
			}


			foreach (string filename in filenames)
			{
				Dataset newDataset = null;
				switch (Path.GetExtension(filename).ToLower())
				{
					case strDatasetExtension:
						newDataset = DatasetDeserialize(filename);
						break;

					case strCsvExtension:
						newDataset = new Dataset
						{
							FileName = filename,
							Name = Path.GetFileNameWithoutExtension(filename),
							DataFormat = FileFormatEnum.CSV
						};
						this.PostProcessingDataset(ref newDataset, GetStationsFromCsv(filename), merge);
						break;

					case strJsonExtension:
						newDataset = DatasetFromJson(filename);
						break;
				}

				if (newDataset != null)
				{
					if (timeOffset == null)
					{
						timeOffset = newDataset.TimeOffset;
						datasets.Add(newDataset);
					}
					else if (timeOffset.Value != newDataset.TimeOffset)
					{
						dssDatasets.Add(newDataset);
					}
					else
					{
						datasets.Add(newDataset);
					}
				}
			}

			if (dssDatasets.Any())
			{
				dssDatasets.Clear();
				datasets.Clear();
				throw timeOffset == null || !bOffsetAlreadySet
					? new InvalidOperationException("Failed to import datasets, the timezones are incompatible. Check the UTC value of the .dsx files")
					: new InvalidOperationException(string.Format("Failed to import dataset(s), time zone should be UTC{0:+00;-00}:{1:00}", timeOffset.Value.Hours, timeOffset.Value.Minutes));
			}

			if (timeOffset != null)
			{
				currentDatabase.TimeOffset = timeOffset.Value;
			}

			// récupére toutes les stations
			List<Station> stations = new List<Station>();
			foreach (Dataset ds in datasets)
			{
				if (Path.GetExtension(ds.FileName).ToLower() == strDatasetExtension)
				{
					this.OpenTimeSeries(ds);
				}

				// All files' stations go into one list, so PostProcessingDataset compares them
				// with each other as well as with the target.
				stations.AddRange(ds.Stations);
			}

			this.PostProcessingDataset(ref dataset, stations, merge);

			dataset.RefreshDataInput();

			ResetDatasetDataFileSize(ref dataset);
			ResetDatasetXmlFileSize(ref dataset);
		}

		/// <summary>
		/// Loads the second dataset's values from its companion files before its stations are
		/// merged into the first. Sensors that are not merged are added to the first dataset as the
		/// same objects.
		/// </summary>
		void IDatabaseService.MergeDatasets(ref Dataset dataset, Dataset dataset2, bool mergeSeries)
		{
			this.OpenTimeSeries(dataset2);
			this.PostProcessingDataset(ref dataset, dataset2.Stations.ToList(), mergeSeries);
			dataset.RefreshDataInput();

			ResetDatasetDataFileSize(ref dataset);
			ResetDatasetXmlFileSize(ref dataset);
		}

		/// <summary>
		/// Rewrites a dataset under its own FileName in the format it already has. DSB and DST
		/// write a values file plus the XML; CSV and JSON write one file. Any other DataFormat
		/// writes nothing.
		/// </summary>
		void IDatabaseService.ExportDataset(Dataset dataset)
		{
			if (dataset == null)
			{
				throw new InvalidOperationException("Dataset not valid");
			}

			if (!IsValidFilename(dataset.FileName))
				throw new InvalidOperationException(string.Format("Dataset filename is not valid '{0}'", dataset.FileName));

			switch (dataset.DataFormat)
			{
				case FileFormatEnum.DSB:
					ExportDataset(dataset, false);
					break;

				case FileFormatEnum.DST:
					ExportDataset(dataset, true);
					break;

				case FileFormatEnum.CSV:
					ExportCsv(dataset);
					break;

				case FileFormatEnum.JSON:
					ExportJson(dataset);
					break;
			}
		}

		/// <summary>
		/// Validates the name, points the dataset at it and creates the folder if needed. It then
		/// writes the XML under that name and a .dsb or .dst beside it, whichever accepted
		/// extension the name has.
		/// </summary>
		void IDatabaseService.ExportDatasetAs(Dataset dataset, string filename, bool saveAsTextFile)
		{
			try
			{
				if (dataset == null)
				{
					throw new InvalidOperationException("Dataset not valid");
				}

				if (!IsValidFilename(filename))
					throw new InvalidOperationException(string.Format("Dataset filename is not valid '{0}'", filename));

				dataset.FileName = filename;
				string dir = Path.GetDirectoryName(filename);
				// A bare file name has no directory part, so a name such as "a.dsx" is rejected
				// here.
				if (string.IsNullOrEmpty(dir))
				{
					throw new InvalidOperationException("Filename not valid");
				}
				else if (!Directory.Exists(dir))
				{
					Directory.CreateDirectory(dir);
				}
			}
			catch (Exception ex)
			{
				// The dataset's FileName has already changed when the directory check fails.
				throw new InvalidOperationException("Failed to export dataset, filename not valid", ex);
			}

			ExportDataset(dataset, saveAsTextFile);
		}

		/// <summary>
		/// Same checks as the overload above, but the format follows the extension: .csv or .json
		/// set DataFormat and write one file. A .dsx or .dbx name passes validation but matches no
		/// case, so only FileName changes.
		/// </summary>
		void IDatabaseService.ExportDatasetAs(Dataset dataset, string filename)
		{
			try
			{
				if (dataset == null)
				{
					throw new InvalidOperationException("Dataset not valid");
				}

				if (!IsValidFilename(filename))
					throw new InvalidOperationException(string.Format("Dataset filename is not valid '{0}'", filename));

				dataset.FileName = filename;
				string dir = Path.GetDirectoryName(filename);
				if (string.IsNullOrEmpty(dir))
				{
					throw new InvalidOperationException("Filename not valid");
				}
				else if (!Directory.Exists(dir))
				{
					Directory.CreateDirectory(dir);
				}
			}
			catch (Exception ex)
			{
				throw new InvalidOperationException("Failed to export dataset, filename not valid", ex);
			}

			switch (Path.GetExtension(filename).ToLower())
			{
				case strCsvExtension:
					dataset.DataFormat = FileFormatEnum.CSV;
					ExportCsv(dataset);
					break;

				case strJsonExtension:
					dataset.DataFormat = FileFormatEnum.JSON;
					ExportJson(dataset);
					break;
			}
		}

		/// <summary>
		/// True when any two sensors among the files and the dataset together share station name,
		/// sensor name and category; units are not compared, unlike in the merge. Files with other
		/// extensions add nothing.
		/// </summary>
		bool IDatabaseService.HasDuplicatesInDataset(string[] filenames, Dataset dataset)
		{
			List<Station> stations = new List<Station>();
			foreach (string filename in filenames)
			{
				switch (Path.GetExtension(filename).ToLower())
				{
					case strDatasetExtension:
						Dataset newDataset = DatasetDeserialize(filename);
						stations.AddRange(newDataset.Stations);
						break;

					case strCsvExtension:
						stations.AddRange(GetStationsFromCsv(filename));
						break;

					case strJsonExtension:
						stations.AddRange(DatasetFromJson(filename).Stations);
						break;
				}
			}

			return HasSensorDuplicates(stations, dataset);
		}

		/// <summary>
		/// No filename validation here, unlike ExportDatasetAs; the dataset keeps the new name even
		/// if the write fails.
		/// </summary>
		void IDatabaseService.ExportCsvAs(Dataset dataset, string filename)
		{
			dataset.FileName = filename;
			ExportCsv(dataset);
		}

		void IDatabaseService.ExportJsonAs(Dataset dataset, string filename)
		{
			dataset.FileName = filename;
			ExportJson(dataset);
		}

		/// <summary>
		/// Adding to Selections reaches OnDatabaseSelectionsChanged through the handler SetDatabase
		/// attached, which hooks the new selection and raises DatabaseChanged.
		/// </summary>
		void IDatabaseService.AddNewTimeSeriesSelection()
		{
			if (currentDatabase == null)
			{
				return;
			}

			TimeSeriesCollection newSelection = new TimeSeriesCollection("New selection");

			currentDatabase.Selections.Add(newSelection);
			currentDatabase.CurrentSelection = newSelection;
		}

		/// <summary>
		/// Writes the layout GetStationsFromCsv reads back: eight header rows, then one row per
		/// distinct date across all sensors in ascending order, one semicolon-separated column per
		/// sensor. A sensor with no point at a date gets an empty cell, e.g. dates {1,2} and {2,3}
		/// give three rows with a blank in the first and last.
		/// </summary>
		public void ExportCsv(Dataset dataset)
		{
			// Cannot save null dataset
			if (dataset == null)
			{
				throw new ArgumentNullException("dataset");
			}

			// Build a list of all datetime
			List<Tuple<List<DateTime>, List<Tuple<Station, Sensor>>>> lstSens = dataset.GetSortedSensors();

			// Builds a list of all datetimes sorted and without duplicates
			List<DateTime> lstDateTime = new List<DateTime>();
			foreach (Tuple<List<DateTime>, List<Tuple<Station, Sensor>>> sensor in lstSens)
			{
				lstDateTime.AddRange(sensor.Item1);
			}

			lstDateTime = lstDateTime.Distinct().ToList();
			lstDateTime.Sort();

			try
			{
				// Write values in CSV file
				using (StreamWriter writer = new StreamWriter(dataset.FileName, false, Encoding.Default))
				{
					// Make eight header lines with Station, X, Y, Z, Sensor, Category, Unit and Interpolation.
					StringBuilder headerLine0 = new StringBuilder("Station");
					StringBuilder headerLine1 = new StringBuilder("X");
					StringBuilder headerLine2 = new StringBuilder("Y");
					StringBuilder headerLine3 = new StringBuilder("Z");
					StringBuilder headerLine4 = new StringBuilder("Sensor");
					StringBuilder headerLine5 = new StringBuilder("Category");
					StringBuilder headerLine6 = new StringBuilder("Unit");
					StringBuilder headerLine7 = new StringBuilder("Interpolation");

					// For each station, write names and coordinates in headers
					foreach (Station st in dataset.Stations)
					{
						foreach (Sensor senser in st.Sensors)
						{
							// One column per sensor, so a station with two sensors repeats its
							// name and coordinates in two columns; the reader groups them back by
							// name.
							headerLine0.Append(string.Format(";{0}", st.Name));
							headerLine1.Append(string.Format(";{0}", st.X.ToInvariantString()));
							headerLine2.Append(string.Format(";{0}", st.Y.ToInvariantString()));
							headerLine3.Append(string.Format(";{0}", st.Z.ToInvariantString()));
							headerLine4.Append(string.Format(";{0}", senser.Name));
							headerLine5.Append(string.Format(";{0}", senser.Category.GetEnumDescription()));
							// The degree sign is dropped; GetStationsFromCsv turns a bare "C" or
							// "F" back into "°C" or "°F".
							headerLine6.Append(string.Format(";{0}", senser.Unit.GetEnumDescription().Replace("°", "")));
							headerLine7.Append(string.Format(";{0}", senser.InterpolationMode));
						}
					}
					writer.WriteLine(headerLine0.ToString());
					writer.WriteLine(headerLine1.ToString());
					writer.WriteLine(headerLine2.ToString());
					writer.WriteLine(headerLine3.ToString());
					writer.WriteLine(headerLine4.ToString());
					writer.WriteLine(headerLine5.ToString());
					writer.WriteLine(headerLine6.ToString());
					writer.WriteLine(headerLine7.ToString());

					// Write values for each timed recorded
					foreach (DateTime dt in lstDateTime)
					{
						StringBuilder valueLine = new StringBuilder(dt.ToInvariantString());

						// Same station-then-sensor order as the header loop, so each value lands
						// under its own header column.
						foreach (Sensor sen in dataset.Stations.SelectMany(station => station.Sensors))
						{
							valueLine.Append(sen.Points.ContainsKey(dt) ? string.Format(";{0}", sen.Points[dt].ToInvariantString()) : ";");
						}
						writer.WriteLine(valueLine.ToString());
					}
				}
			}
			catch (Exception ex)
			{
				throw new InvalidOperationException(string.Format("Failed to save dataset values in '{0}'", dataset.FileName), ex);
			}

			// Set only after a successful write; the sizes are then measured from the CSV file
			// itself.
			dataset.DataFormat = FileFormatEnum.CSV;
			ResetDatasetXmlFileSize(ref dataset);
			ResetDatasetDataFileSize(ref dataset);
		}

		/// <summary>
		/// Stamps the current Windows user, machine name and local time, then writes indented JSON
		/// with null members left out; DatasetFromJson reads this back.
		/// </summary>
		public void ExportJson(Dataset dataset)
		{
			if (dataset == null)
			{
				throw new ArgumentNullException("dataset");
			}

			dataset.LastUser = WindowsIdentity.GetCurrent().Name;
			dataset.LastComputer = Environment.MachineName;
			dataset.LastDateModified = DateTime.Now;
			dataset.DataFormat = FileFormatEnum.JSON;

			try
			{
				JsonSerializer serializer = new JsonSerializer
				{
					NullValueHandling = NullValueHandling.Ignore,
					Formatting = Formatting.Indented
				};
				using (StreamWriter sw = new StreamWriter(dataset.FileName))
				using (JsonWriter writer = new JsonTextWriter(sw))
				{
					serializer.Serialize(writer, dataset);
				}
				ResetDatasetXmlFileSize(ref dataset);
				ResetDatasetDataFileSize(ref dataset);
			}
			catch (Exception ex)
			{
				throw new InvalidOperationException(string.Format("Failed to save dataset content in '{0}'", dataset.FileName), ex);
			}
		}

		#endregion Interface Methods

		#region Private Method(s)

		/// <summary>
		/// Merges stationList into dataset. Every sensor becomes one entry in parallel lists: first
		/// the incoming ones (below firstDatasetStationCount), then the target's. Two entries
		/// collide when station name, sensor name and category match. A collision merges when
		/// mergeSeries is set and units match; otherwise one side's station is renamed with
		/// NextName. Each incoming sensor that survives becomes a one-sensor station that is merged
		/// into a target sensor, or attached by name to a target station, or added as new.
		/// </summary>
		private void PostProcessingDataset(ref Dataset dataset, List<Station> stationList, bool mergeSeries)
		{
			if (dataset == null)
			{
				throw new ArgumentNullException("dataset");
			}

			if (stationList == null)
			{
				stationList = new List<Station>();
			}

			//Création des listes des informations des stations du dataset utilisateur et du dataset à transformer.
			//Le regroupement des stations en sensors se fait selon les critères suivants :
			//- Nom de la station
			//- Nom du capteur
			//- Unité des données
			List<int> TabIndexListStat = new List<int>();   //Index des stations d'un dataset 1
			List<int> TabIndexListSenser = new List<int>();   //Index des sensors d'une station d'un dataset 1
			List<string> TabStationList = new List<string>();   //Noms des stations du dataset 1 (avec les stations du dataset 2)
			List<string> TabSenserList = new List<string>();   //Noms des sensors du dataset 1 (avec les sensors du dataset 2)
			List<string> CategoryList = new List<string>();   //Catégories des sensors du dataset 1 (avec les sensors du dataset 2)
			List<string> UnitList = new List<string>();   //Unité des sensors du dataset 1 (avec les sensors du dataset 2)
			List<bool> isFusionnedList = new List<bool>();   //Boolean définissant si les stations du dataset 1 (avec les stations du dataset 2) sont déjà fusionnées
			List<Sensor> sensorList = new List<Sensor>();   //(éléments de la liste du dataset 2).Sensors
			List<int> mergeIndexList = new List<int>();   //List contenant l'index -1 ou le nouvel index de chaque station (d'abord pour le dataset 1 puis pour le dataset 2
			List<int> fusionIndexList = new List<int>();   //Liste des index des stations du dataset 1 aux propriétés identiques (nos & unité son)
			List<Station> newStationList = new List<Station>();   //Stations créées à partir des sensors de la liste ajoutée

			//Station à ajouter à dataset venant de datasetAdd
			Station newStation;

			//Index à ajouter à fusionIndexList
			int index = 0;

			//Nombre de stations distinctes des deux datasets
			int stationCount;

			//Nombre de stations du premier dataset
			int firstDatasetStationCount;

			//Index des stations
			int i;
			int j;

			//Enregistre tous les noms de capteurs des stations de datasetAdd dans la liste tabSensorList en mettant tous les index dans tabIndexListStat et tabIndexListSensors
			for (int stationIndex = 0; stationIndex < stationList.Count; stationIndex++)
			{
				for (int sensorIndex = 0; sensorIndex < stationList[stationIndex].Sensors.Count; sensorIndex++)
				{
					TabIndexListStat.Add(stationIndex);
					TabIndexListSenser.Add(sensorIndex);
					TabStationList.Add(stationList[stationIndex].Name);
					TabSenserList.Add(stationList[stationIndex].Sensors[sensorIndex].Name);
					CategoryList.Add(stationList[stationIndex].Sensors[sensorIndex].Category.ToString());
					UnitList.Add(stationList[stationIndex].Sensors[sensorIndex].Unit.GetEnumDescription());
					isFusionnedList.Add(false);
					sensorList.Add(stationList[stationIndex].Sensors[sensorIndex]);
					mergeIndexList.Add(index);
					index++;
				}
			}

			// Save number of station added in a separate variable
			firstDatasetStationCount = index;

			//Enregistre tous les noms de capteurs des stations du dataset utilisateur dans la liste tabSensorList en mettant tous les index dans tabIndexListStat et tabIndexListSensors
			for (int stationIndex = 0; stationIndex < dataset.Stations.Count; stationIndex++)
			{
				for (int sensorIndex = 0; sensorIndex < dataset.Stations[stationIndex].Sensors.Count; sensorIndex++)
				{
					TabIndexListStat.Add(stationIndex);
					TabIndexListSenser.Add(sensorIndex);
					TabStationList.Add(dataset.Stations[stationIndex].Name);
					TabSenserList.Add(dataset.Stations[stationIndex].Sensors[sensorIndex].Name);
					CategoryList.Add(dataset.Stations[stationIndex].Sensors[sensorIndex].Category.ToString());
					UnitList.Add(dataset.Stations[stationIndex].Sensors[sensorIndex].Unit.GetEnumDescription());
					isFusionnedList.Add(false);
					mergeIndexList.Add(index);
					index++;
				}
			}

			// Save total number of station
			stationCount = index;

			//Pour chaque station du premier dataset, regarde si le nom de la station, du capteur et l'unité sont les mêmes qu'un capteur d'une station du second dataset
			//Si le booléen du now vaut vrai, fusionne les stations aux attributs identiques ajoute son index dans le dataset du premier dataset dans fusionIndexList
			for (i = 0; i < firstDatasetStationCount; i++)
			{
				for (j = i + 1; j < stationCount; j++)
				{
					if (TabStationList[i] == TabStationList[j] && TabSenserList[i] == TabSenserList[j] && CategoryList[i] == CategoryList[j] && !isFusionnedList[j])
					{
						// The second test lets an incoming unit without a degree sign match a
						// target unit with it, e.g. "C" against "°C".
						if ((UnitList[i] == UnitList[j] || "°" + UnitList[i] == UnitList[j]) && mergeSeries)
						{
							isFusionnedList[j] = true;
							mergeIndexList[j] = i;
						}
						else
						{
							//Sinon renomme la station pour éviter un doublon : celle d'index j si elle appartient aussi
							//au premier dataset, sinon celle d'index i.
							if (j < firstDatasetStationCount)
							{
								TabStationList[j] = NextName(TabStationList, TabStationList[j]);
							}
							else
							{
								TabStationList[i] = NextName(TabStationList, TabStationList[i]);
							}
						}
					}
				}
			}

			//Crée les stations avec les indexs correspondants
			for (i = 0; i < firstDatasetStationCount; i++)
			{
				// Only entries not fused into an earlier one create a station. Incoming duplicates
				// were fused into the first of them, and their points are merged into it here.
				if (!isFusionnedList[i])
				{
					//Si plusieurs sensors sont identiques, donc placés à l'index i, les fusionne
					for (int k = i + 1; k < firstDatasetStationCount; k++)
					{
						// For an unfused entry mergeIndexList[i] is still i, so this picks the
						// entries fused into it.
						if (mergeIndexList[i] == mergeIndexList[k])
						{
							sensorList[i].Merge(sensorList[k]);
						}
					}

					newStation = new Station
					{
						//Et crée les stations propres car inexistence déjà confirmée au préalable
						Name = TabStationList[i],
						X = stationList[TabIndexListStat[i]].X,
						Y = stationList[TabIndexListStat[i]].Y,
						Z = stationList[TabIndexListStat[i]].Z,
						Key = stationList[TabIndexListStat[i]].Key
					};
					newStation.Sensors.Add(sensorList[i]);

					newStationList.Add(newStation);

					//Puis enregistre dans tabIndexListStat l'index du nouveau dataset créé (plus de doublon possible)
					TabIndexListStat[i] = newStationList.Count - 1;
				}
			}
			//Sinon crée les sensors avec les stations du premier dataset aux indexs correspondants
			for (i = 0; i < firstDatasetStationCount; i++)
			{
				if (!isFusionnedList[i])
				{
					//Compare les index de la station du premier dataset avec le second
					for (int k = firstDatasetStationCount; k < stationCount; k++)
					{
						//Détection de stations identiques
						if (mergeIndexList[i] == mergeIndexList[k])
						{
							//Pour être sûr de ne pas ajouter des données nulles
							if (newStationList[TabIndexListStat[i]].Sensors[0].Points.Count != 0)
							{
								dataset.Stations[TabIndexListStat[k]].Sensors[TabIndexListSenser[k]].Merge(newStationList[TabIndexListStat[i]].Sensors[0]);
							}

							//Enregistre les stations pour l'élimination
							fusionIndexList.Add(i);
							isFusionnedList[i] = true;
						}
					}
				}
			}

			//Elimine les stations doublons selon les indexs enregistrés précédemment
			for (int n = fusionIndexList.Count - 1; n >= 0; n--)
			{
				// Walking fusionIndexList backwards removes the higher newStationList positions
				// first, so the positions still to be removed do not shift.
				newStationList.Remove(newStationList[TabIndexListStat[fusionIndexList[n]]]);
			}

			//Compile les stations et les attribut au dataset
			foreach (Station station in newStationList)
			{
				bool isFusionned = false;

				for (i = 0; i < dataset.Stations.Count; i++)
				{
					// Matching is by name only. A remaining sensor joins the first target station
					// with that name, including one added earlier in this loop, so the incoming
					// sensors of one station end up together again.
					if (dataset.Stations[i].Name == station.Name)
					{
						dataset.Stations[i].Sensors.Add(station.Sensors[0]);
						isFusionned = true;
						break;
					}
				}

				if (!isFusionned)
				{
					dataset.Stations.Add(station);
				}
			}
		}

		/// <summary>
		/// Reads header rows (Station, X, Y, Z, Sensor, Category, Unit, Interpolation, each keyed
		/// by its first cell) until a row whose first cell is no header name, which becomes the
		/// first data row. Column i (from 1) becomes sensor i−1. Columns sharing a station name
		/// share one Station, which takes its coordinates from its first column.
		/// </summary>
		private static List<Station> GetStationsFromCsv(string filename)
		{
			List<Station> stations = new List<Station>();
			List<Sensor> sensors = new List<Sensor>();
			// Read with Encoding.Default, the same encoding ExportCsv writes with.
			using (StreamReader reader = new StreamReader(new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read), Encoding.Default))
			{
				if (reader.EndOfStream)
					throw new Exception("File is empty");

				string[] stationNames = new string[0];
				double[] xCoords = new double[0];
				double[] yCoords = new double[0];
				double[] zCoords = new double[0];
				string[] sensorNames = new string[0];
				string[] categories = new string[0];
				string[] units = new string[0];
				string[] interpolations = new string[0];

				DateTime dt = DateTime.MinValue;

				string[] lineFields = new string[0];
				int columnCount = 0;
				// The separator is found per line: the current one first, then ';' if the line
				// gives a single field, then ','. The choice carries over to the next line as its
				// first try.
				char separator = '\t';
				do
				{
					string line1 = reader.ReadLine();

					if (string.IsNullOrWhiteSpace(line1))
						continue;

					lineFields = line1.Split(separator);
					if (lineFields.Length == 1)
					{
						separator = ';';
						lineFields = line1.Split(separator);
					}
					if (lineFields.Length == 1)
					{
						separator = ',';
						lineFields = line1.Split(separator);
					}
					// The first non-blank row fixes the column count; a later header row with a
					// different count is rejected.
					if (lineFields.Length != columnCount)
					{
						if (columnCount == 0)
						{
							columnCount = lineFields.Length;
							stationNames = new string[columnCount - 1];
							xCoords = new double[columnCount - 1];
							yCoords = new double[columnCount - 1];
							zCoords = new double[columnCount - 1];
							sensorNames = new string[columnCount - 1];
							categories = new string[columnCount - 1];
							units = new string[columnCount - 1];
							interpolations = new string[columnCount - 1];
						}
						else
						{
							throw new InvalidOperationException("CSV file is not valid");
						}
					}
					// A line with one field cannot hold a station column.
					if (lineFields.Length <= 1)
						throw new InvalidOperationException("CSV file does not contain the required information");
					for (int i = 1; i < columnCount; i++)
					{
						// Ignore empty column
						if (string.IsNullOrEmpty(lineFields[i])) { continue; }

						// The first cell names the header row; any other value marks a data row
						// and is its date.
						switch (lineFields.First())
						{
							case "Station": stationNames[i - 1] = lineFields[i]; break;
							case "X": xCoords[i - 1] = lineFields[i].DoubleFromInvariantString(); break;
							case "Y": yCoords[i - 1] = lineFields[i].DoubleFromInvariantString(); break;
							case "Z": zCoords[i - 1] = lineFields[i].DoubleFromInvariantString(); break;
							case "Sensor": sensorNames[i - 1] = lineFields[i]; break;
							case "Category": categories[i - 1] = lineFields[i]; break;
							case "Unit": units[i - 1] = lineFields[i]; break;
							case "Interpolation": interpolations[i - 1] = lineFields[i]; break;
							// Parsed once for each non-empty column; dt leaving MinValue ends the
							// header loop on this row.
							default: dt = lineFields.First().DateFromInvariantString(); break;
						}
					}

					if (dt != DateTime.MinValue)
					{
						break;
					}
				}
				while (!reader.EndOfStream);

				int stationCount = stationNames.Length;
				// The non-short-circuit '|' evaluates both tests, and either one rejects the file,
				// e.g. headers with no data row leave dt at MinValue.
				if (stationCount == 0 | dt == DateTime.MinValue)
				{
					throw new InvalidOperationException("CSV file does no contain any values");
				}

				for (int stationIndex = 0; stationIndex < stationCount; stationIndex++)
				{
					// A station name found in several columns reuses the first Station, e.g.
					// columns A, A, B give two stations with two sensors and one sensor.
					Station station = stations.FirstOrDefault(s => s.Name == stationNames[stationIndex]);

					if (station == null)
					{
						station = new Station
						{
							Name = stationNames[stationIndex]
						};

						if (stationIndex < xCoords.Length)
						{
							station.X = xCoords[stationIndex];
						}

						if (stationIndex < yCoords.Length)
						{
							station.Y = yCoords[stationIndex];
						}

						if (stationIndex < zCoords.Length)
						{
							station.Z = zCoords[stationIndex];
						}

						stations.Add(station);
					}

					// This always holds, since every header array has columnCount − 1 slots; one
					// sensor is created per column, which keeps sensors[i − 1] aligned with column
					// i.
					if (stationIndex < categories.Length)
					{
						if (!Enum.TryParse(categories[stationIndex], out CategoryEnum category))
						{
							category = (CategoryEnum)(EnumDescriptionConverter.GetEnumValue(typeof(CategoryEnum), categories[stationIndex]) ?? CategoryEnum.Undefined);
						}

						// Every degree-sign spelling is stripped first, and then a bare C or F
						// gets the "°C" or "°F" form, so "Â°C", "ºC" and "C" all parse alike.
						units[stationIndex] = units[stationIndex].Replace("Â°", "");
						units[stationIndex] = units[stationIndex].Replace("º", "");
						units[stationIndex] = units[stationIndex].Replace("°", "");
						if (units[stationIndex].Equals("C"))
						{
							units[stationIndex] = "°C";
						}
						if (units[stationIndex].Equals("F"))
						{
							units[stationIndex] = "°F";
						}

						// The enum name is tried first, then an enum description; unknown text
						// falls back to Undefined, or to Linear for interpolation.
						if (!Enum.TryParse(units[stationIndex], out UnitEnum unit))
						{
							unit = (UnitEnum)(EnumDescriptionConverter.GetEnumValue(typeof(UnitEnum), units[stationIndex]) ?? UnitEnum.Undefined);
						}

						if (!Enum.TryParse(interpolations[stationIndex], out InterpolationModeEnum interpolation))
						{
							interpolation = (InterpolationModeEnum)(EnumDescriptionConverter.GetEnumValue(typeof(InterpolationModeEnum), interpolations[stationIndex]) ?? InterpolationModeEnum.Linear);
						}

						Sensor sensor = new Sensor
						{
							Name = sensorNames[stationIndex],
							Category = category,
							Unit = unit,
							InterpolationMode = interpolation
						};

						station.Sensors.Add(sensor);
						sensors.Add(sensor);
					}
				}

				// The first pass uses the data row the header loop stopped on. Each pass then
				// reads the next row, so the final row is read by the last pass and stored after
				// the loop.
				do
				{
					// Every data row must hold exactly one cell per sensor plus the date.
					if (!(lineFields.Length - 1 == stationCount))
					{
						throw new InvalidOperationException("CSV file is not valid");
					}

					for (int i = 1; i < lineFields.Length; i++)
					{
						// Blank cells, and any cell containing an 'n' in either case such as
						// "NaN", are skipped and leave a gap in that series.
						if (!string.IsNullOrWhiteSpace(lineFields[i]) && !lineFields[i].ToLower().Contains("n"))
						{
							sensors[i - 1].Points.Add(dt, lineFields[i].SingleFromInvariantString());
						}
					}

					// Cleared before reading, so a blank last line leaves nothing for the final
					// block to store.
					lineFields = new string[0];
					string line = reader.ReadLine();
					if (string.IsNullOrEmpty(line))
						continue;

					lineFields = line.Split(separator);
					dt = lineFields.First().DateFromInvariantString();
				}
				while (!reader.EndOfStream);

				// Stores the row read in the last pass; the length test also skips a trailing
				// blank line.
				if (lineFields.Length - 1 == stationCount)
				{
					for (int i = 1; i < lineFields.Length; i++)
					{
						if (!string.IsNullOrWhiteSpace(lineFields[i]) && !lineFields[i].ToLower().Contains("n"))
						{
							sensors[i - 1].Points.Add(dt, lineFields[i].SingleFromInvariantString());
						}
					}
				}
			}

			return stations;
		}

		/// <summary>
		/// Appends "_(n)" with the smallest n from 1 that is not in nameList: "A" gives "A_(1)", or
		/// "A_(2)" if "A_(1)" is taken. The result is not added to the list.
		/// </summary>
		private static string NextName(List<string> nameList, string nameStation)
		{
			int index = 1;

			string newStationName = nameStation + "_(" + index + ")";

			bool isFusionned;
			do
			{
				isFusionned = nameList.Contains(newStationName);
				if (isFusionned)
				{
					index++;
					newStationName = nameStation + "_(" + index + ")";
				}

			} while (isFusionned);

			return newStationName;
		}

		/// <summary>
		/// The one place that replaces currentDatabase, null included. Handlers come off the old
		/// database first, so it no longer raises DatabaseChanged here. The new one is marked clean
		/// and its offset becomes the stored default. DatabaseChanged is raised in every case,
		/// including on close.
		/// </summary>
		private void SetDatabase(Database database)
		{
			if (currentDatabase != null)
			{
				currentDatabase.Selections.CollectionChanged -= new NotifyCollectionChangedEventHandler(OnDatabaseSelectionsChanged);
				foreach (TimeSeriesCollection selection in currentDatabase.Selections)
				{
					selection.CollectionChanged -= new NotifyCollectionChangedEventHandler(OnDatabaseSelectionsChanged);
				}
			}

			currentDatabase = database;

			if (currentDatabase != null)
			{
				currentDatabase.IsDirty = false;

				// The same handler serves the Selections list and each selection inside it;
				// OnDatabaseSelectionsChanged keeps the per-selection subscriptions in step as
				// selections come and go.
				currentDatabase.Selections.CollectionChanged += new NotifyCollectionChangedEventHandler(OnDatabaseSelectionsChanged);
				foreach (TimeSeriesCollection selection in currentDatabase.Selections)
				{
					selection.CollectionChanged += new NotifyCollectionChangedEventHandler(OnDatabaseSelectionsChanged);
				}

				DefaultTimeOffset = currentDatabase.TimeOffset;
			}

			OnDatabaseChanged();
		}

		/// <summary>
		/// Values are written first, then the XML: the values writers delete the other format's
		/// companion, and the XML pass measures both files afterwards.
		/// </summary>
		private void SaveDatabase(bool saveAsTextFile)
		{
			if (saveAsTextFile)
			{
				DatabaseService.WriteTextTimeSeries(currentDatabase);
			}
			else
			{
				DatabaseService.WriteBinaryTimeSeries(currentDatabase);
			}

			this.Serialize(ref currentDatabase);

			currentDatabase.IsDirty = false;

			OnDatabaseChanged();
		}

		/// <summary>
		/// DataFormat is set before Serialize so the XML stores it and the size helpers measure the
		/// right values file.
		/// </summary>
		private void ExportDataset(Dataset dataset, bool saveAsTextFile)
		{
			if (saveAsTextFile)
			{
				DatabaseService.WriteTextTimeSeries(dataset);
				dataset.DataFormat = FileFormatEnum.DST;
			}
			else
			{
				DatabaseService.WriteBinaryTimeSeries(dataset);
				dataset.DataFormat = FileFormatEnum.DSB;
			}

			this.Serialize(ref dataset);
		}

		/// <summary>
		/// Pairwise check over every sensor of the combined list, quadratic in the sensor count,
		/// that returns at the first pair sharing station name, sensor name and category. Two
		/// sensors of the same station are compared too. The dataset's stations are appended to the
		/// list passed in.
		/// </summary>
		private static bool HasSensorDuplicates(List<Station> stations = null, Dataset dataset = null)
		{
			List<int> TabIndexListStat = new List<int>();   //Index des stations d'un dataset 1
			List<int> TabIndexListSenser = new List<int>();   //Index des sensors d'une station d'un dataset 1

			if (stations == null)
			{
				stations = new List<Station>();
			}

			if (dataset != null)
			{
				stations.AddRange(dataset.Stations);
			}

			for (int stationIndex = 0; stationIndex < stations.Count; stationIndex++)
			{
				for (int sensorIndex = 0; sensorIndex < stations[stationIndex].Sensors.Count; sensorIndex++)
				{
					TabIndexListStat.Add(stationIndex);
					TabIndexListSenser.Add(sensorIndex);
				}
			}

			int nbFusion = TabIndexListStat.Count;

			for (int i = 0; i < nbFusion; i++)
			{
				for (int j = i + 1; j < nbFusion; j++)
				{
					bool match1 = stations[TabIndexListStat[i]].Name == stations[TabIndexListStat[j]].Name;
					bool match2 = stations[TabIndexListStat[i]].Sensors[TabIndexListSenser[i]].Name == stations[TabIndexListStat[j]].Sensors[TabIndexListSenser[j]].Name;
					bool match3 = stations[TabIndexListStat[i]].Sensors[TabIndexListSenser[i]].Category == stations[TabIndexListStat[j]].Sensors[TabIndexListSenser[j]].Category;

					if (match1 && match2 && match3)
					{
						return true;
					}
				}
			}

			return false;
		}

		private static void ResetDatabaseXmlFileSize(ref Database db)
		{
			if (db == null)
				return;

			try
			{
				FileInfo fileInfo = new FileInfo(db.FileName);
				// Size in whole KiB, rounded down: 1500 bytes give 1. A missing file gives 0; any
				// error sets 0 and is rethrown.
				db.XmlFileSize = (fileInfo.Exists ? Convert.ToInt64(fileInfo.Length / 1024) : 0);
			}
			catch (System.Exception)
			{
				db.XmlFileSize = 0;
				throw;
			}
		}

		private static void ResetDatabaseDataFileSize(ref Database db)
		{
			if (db == null)
				return;

			try
			{
				// The binary file is looked up first; the text file is measured only when no .dbb
				// exists.
				string fileNameExt = System.IO.Path.ChangeExtension(db.FileName, DatabaseService.strDatabaseBinaryExtension);
				FileInfo fileInfo = new FileInfo(fileNameExt);
				if (fileInfo.Exists)
				{
					db.DataFileSize = Convert.ToInt64(fileInfo.Length / 1024);
				}
				else
				{
					fileNameExt = System.IO.Path.ChangeExtension(db.FileName, DatabaseService.strDatabaseTextExtension);
					fileInfo = new FileInfo(fileNameExt);
					db.DataFileSize = (fileInfo.Exists ? Convert.ToInt64(fileInfo.Length / 1024) : 0);
				}
			}
			catch (System.Exception)
			{
				db.DataFileSize = 0;
				throw;
			}
		}


		private static void ResetDatasetXmlFileSize(ref Dataset dataset)
		{
			if (dataset == null)
				return;

			try
			{
				// CSV and JSON datasets have no separate XML, so their XML size is 0 and the whole
				// file counts as data below.
				if (!(dataset.DataFormat == FileFormatEnum.DSB) & !(dataset.DataFormat == FileFormatEnum.DST))
				{
					dataset.XmlFileSize = 0;
					return;
				}

				FileInfo fileInfo = new FileInfo(dataset.FileName);
				dataset.XmlFileSize = (fileInfo.Exists ? Convert.ToInt64(fileInfo.Length / 1024) : 0);
			}
			catch (System.Exception)
			{
				dataset.XmlFileSize = 0;
				throw;
			}
		}

		private static void ResetDatasetDataFileSize(ref Dataset dataset)
		{
			if (dataset == null)
				return;

			try
			{
				string fileNameExt;
				FileInfo fileInfo;
				switch (dataset.DataFormat)
				{
					case FileFormatEnum.DSB:
						fileNameExt = System.IO.Path.ChangeExtension(dataset.FileName, DatabaseService.strDatasetBinaryExtension);
						fileInfo = new FileInfo(fileNameExt);
						dataset.DataFileSize = (fileInfo.Exists ? Convert.ToInt64(fileInfo.Length / 1024) : 0);
						break;

					case FileFormatEnum.DST:
						fileNameExt = System.IO.Path.ChangeExtension(dataset.FileName, DatabaseService.strDatasetTextExtension);
						fileInfo = new FileInfo(fileNameExt);
						dataset.DataFileSize = (fileInfo.Exists ? Convert.ToInt64(fileInfo.Length / 1024) : 0);
						break;

					// CSV, JSON and any other format measure the file at FileName itself.
					default:
						fileInfo = new FileInfo(dataset.FileName);
						dataset.DataFileSize = (fileInfo.Exists ? Convert.ToInt64(fileInfo.Length / 1024) : 0);
						break;
				}
			}
			catch (System.Exception)
			{
				dataset.DataFileSize = 0;
				throw;
			}
		}

		/// <summary>
		/// Stamps user, machine and local time, then overwrites FileName with the XML; the sizes
		/// are measured after the write so they reflect the new files.
		/// </summary>
		private void Serialize(ref Database database)
		{
			try
			{
				database.LastUser = WindowsIdentity.GetCurrent().Name;
				database.LastComputer = Environment.MachineName;
				database.LastDateModified = DateTime.Now;
				using (StreamWriter sw = File.CreateText(database.FileName))
				{
					this.dbSerializer.Serialize(sw, database);
				}

				DatabaseService.ResetDatabaseXmlFileSize(ref database);
				DatabaseService.ResetDatabaseDataFileSize(ref database);
			}
			catch (Exception ex)
			{
				throw new InvalidOperationException(string.Format("Failed to save database content in '{0}'", database.FileName), ex);
			}
		}

		private void Serialize(ref Dataset dataset)
		{
			try
			{
				dataset.LastUser = WindowsIdentity.GetCurrent().Name;
				dataset.LastComputer = Environment.MachineName;
				dataset.LastDateModified = DateTime.Now;
				using (StreamWriter sw = File.CreateText(dataset.FileName))
				{
					this.dsSerializer.Serialize(sw, dataset);
				}

				DatabaseService.ResetDatasetXmlFileSize(ref dataset);
				DatabaseService.ResetDatasetDataFileSize(ref dataset);
			}
			catch (Exception ex)
			{
				throw new InvalidOperationException(string.Format("Failed to save dataset content in '{0}'", dataset.FileName), ex);
			}
		}

		/// <summary>
		/// After the XML is read, each selection's TimeSeries is linked to the station and sensor
		/// whose Key equals its SensorKey; a series with no match keeps its links as read. Each
		/// sensor's series takes its dataset's offset, and the first selection, or null, becomes
		/// current.
		/// </summary>
		private Database DatabaseDeserialize(string fileName)
		{
			using (StreamReader sr = File.OpenText(fileName))
			{
				Database db = this.dbSerializer.Deserialize(sr) as Database;
				db.FileName = fileName;

				if (db != null)
				{
					foreach (Station station in db.Groups.SelectMany(g => g.Datasets).SelectMany(d => d.Stations))
					{
						foreach (Sensor sensor in station.Sensors)
						{
							foreach (TimeSeries timeSerie in db.Selections.SelectMany(x => x))
							{
								if (sensor.Key == timeSerie.SensorKey)
								{
									timeSerie.Station = station;
									timeSerie.Sensor = sensor;
								}
							}
						}
					}
					foreach (Dataset dataset in db.Groups.SelectMany(g => g.Datasets))
						foreach (Sensor sensor in dataset.Stations.SelectMany(st => st.Sensors)) sensor.Points.TimeOffset = dataset.TimeOffset;
					db.CurrentSelection = db.Selections.FirstOrDefault();
				}

				return db;
			}
		}

		/// <summary>
		/// Reads the dataset XML and records the path it came from; OpenTimeSeries loads the points
		/// separately.
		/// </summary>
		private Dataset DatasetDeserialize(string fileName)
		{
			using (StreamReader sr = File.OpenText(fileName))
			{
				Dataset ds = this.dsSerializer.Deserialize(sr) as Dataset;
				ds.FileName = fileName;
				// The offset is read before the stations, so their series get it only here.
				foreach (Sensor sensor in ds.Stations.SelectMany(st => st.Sensors)) sensor.Points.TimeOffset = ds.TimeOffset;

				return ds;
			}
		}

		/// <summary>
		/// Writes each sensor's points in group, dataset, station, sensor order.
		/// OpenBinaryTimeSeries reads them back by walking the XML in the same order, so the two
		/// files fit together only while the structure is unchanged. The .dbt is deleted
		/// afterwards, so a single values file remains for format detection.
		/// </summary>
		private static void WriteBinaryTimeSeries(Database database)
		{
			string filenameData = Path.ChangeExtension(database.FileName, DatabaseService.strDatabaseBinaryExtension);
			string filenameTextDummy = Path.ChangeExtension(database.FileName, DatabaseService.strDatabaseTextExtension);

			try
			{
				using (BinaryWriter writer = new BinaryWriter(new FileStream(filenameData, FileMode.Create, FileAccess.Write, FileShare.None)))
				{
					foreach (Group gp in database.Groups)
					{
						foreach (Dataset ds in gp.Datasets)
						{
							foreach (Station station in ds.Stations)
							{
								foreach (Sensor sensor in station.Sensors)
								{
									TimeSeriesCompactor compactor = new TimeSeriesCompactor(sensor.Points);

									compactor.Write(writer);
								}
							}
						}
					}
				}

				if (File.Exists(filenameTextDummy))
				{
					File.Delete(filenameTextDummy);
				}
			}
			catch (Exception ex)
			{
				throw new InvalidOperationException(string.Format("Failed to save database values in '{0}'", filenameData), ex);
			}
		}

		/// <summary>
		/// One header line "group\dataset\station\sensor" per sensor, then one tab-separated date
		/// and value per point. Written as UTF-16 with a byte order mark, which the reader's
		/// StreamReader detects.
		/// </summary>
		private static void WriteTextTimeSeries(Database database)
		{
			string fileNameText = Path.ChangeExtension(database.FileName, DatabaseService.strDatabaseTextExtension);
			string fileNameDataDummy = Path.ChangeExtension(database.FileName, DatabaseService.strDatabaseBinaryExtension);

			try
			{
				using (StreamWriter writer = new StreamWriter(fileNameText, false, new UnicodeEncoding()))
				{
					foreach (Group gp in database.Groups)
					{
						foreach (Dataset ds in gp.Datasets)
						{
							foreach (Station station in ds.Stations)
							{
								foreach (Sensor sensor in station.Sensors)
								{
									writer.WriteLine(gp.Name + @"\" + ds.Name + @"\" + station.Name + @"\" + sensor.Name);
									foreach (KeyValuePair<DateTime, float> value in sensor.Points)
									{
										writer.WriteLine(value.Key.ToString(DatabaseService.timeSeriesDatetimeFormat) + "\t" + value.Value.ToInvariantString());
									}
								}
							}
						}
					}
				}

				if (File.Exists(fileNameDataDummy))
				{
					File.Delete(fileNameDataDummy);
				}
			}
			catch (Exception ex)
			{
				throw new InvalidOperationException(string.Format("Failed to save database values in '{0}'", fileNameText), ex);
			}
		}

		/// <summary>
		/// Dataset counterpart: blocks in station, sensor order, and the .dst removed afterwards.
		/// </summary>
		private static void WriteBinaryTimeSeries(Dataset dataset)
		{
			string fileNameData = Path.ChangeExtension(dataset.FileName, DatabaseService.strDatasetBinaryExtension);
			string fileNameTextDummy = Path.ChangeExtension(dataset.FileName, DatabaseService.strDatasetTextExtension);

			try
			{
				using (BinaryWriter writer = new BinaryWriter(new FileStream(fileNameData, FileMode.Create, FileAccess.Write, FileShare.None)))
				{
					foreach (Station station in dataset.Stations)
					{
						foreach (Sensor sensor in station.Sensors)
						{
							TimeSeriesCompactor compactor = new TimeSeriesCompactor(sensor.Points);

							compactor.Write(writer);
						}
					}

					if (File.Exists(fileNameTextDummy))
					{
						File.Delete(fileNameTextDummy);
					}
				}
			}
			catch (Exception ex)
			{
				throw new InvalidOperationException(string.Format("Failed to save dataset values in '{0}'", fileNameData), ex);
			}
		}

		/// <summary>
		/// A "station\sensor" header, then dated values, in UTF-8, the encoding
		/// OpenTextTimeSeries(Dataset) reads with.
		/// </summary>
		private static void WriteTextTimeSeries(Dataset dataset)
		{
			string fileNameText = Path.ChangeExtension(dataset.FileName, DatabaseService.strDatasetTextExtension);
			string fileNameDataDummy = Path.ChangeExtension(dataset.FileName, DatabaseService.strDatasetBinaryExtension);

			try
			{
				using (StreamWriter writer = new StreamWriter(fileNameText, false, Encoding.UTF8))
				{
					foreach (Station station in dataset.Stations)
					{
						foreach (Sensor sensor in station.Sensors)
						{
							writer.WriteLine(station.Name + @"\" + sensor.Name);

							foreach (KeyValuePair<DateTime, float> timeValue in sensor.Points)
							{
								writer.WriteLine(timeValue.Key.ToString(DatabaseService.timeSeriesDatetimeFormat) + "\t" + timeValue.Value.ToInvariantString());
							}
						}
					}
				}

				if (File.Exists(fileNameDataDummy))
				{
					File.Delete(fileNameDataDummy);
				}
			}
			catch (Exception ex)
			{
				throw new InvalidOperationException(string.Format("Failed to save dataset values in '{0}'", fileNameText), ex);
			}
		}

		/// <summary>
		/// Binary wins when both companions exist; with neither, the points stay as read from the
		/// XML.
		/// </summary>
		private void OpenTimeSeries(Database database)
		{
			string fileNameData = Path.ChangeExtension(database.FileName, DatabaseService.strDatabaseBinaryExtension);
			string fileNameText = Path.ChangeExtension(database.FileName, DatabaseService.strDatabaseTextExtension);

			if (File.Exists(fileNameData))
			{
				DatabaseService.OpenBinaryTimeSeries(database, fileNameData);
			}
			else if (File.Exists(fileNameText))
			{
				DatabaseService.OpenTextTimeSeries(database, fileNameText);
			}
		}

		/// <summary>
		/// An empty .dbb is skipped; otherwise each sensor reads its block in the order
		/// WriteBinaryTimeSeries wrote them.
		/// </summary>
		private static void OpenBinaryTimeSeries(Database database, string filename)
		{
			try
			{
				using (FileStream fileStream = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read))
				{
					if (fileStream.Length > 0)
					{
						using (BinaryReader reader = new BinaryReader(fileStream))
						{
							foreach (Group gp in database.Groups)
							{
								foreach (Dataset ds in gp.Datasets)
								{
									foreach (Station station in ds.Stations)
									{
										foreach (Sensor sensor in station.Sensors)
										{
											TimeSeriesCompactor compactor = new TimeSeriesCompactor(sensor.Points);

											compactor.Read(reader);
										}
									}
								}
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				throw new InvalidOperationException(string.Format("Failed to open database values of '{0}'", filename), ex);
			}
		}

		/// <summary>
		/// Position-based reader: the indices advance as names change between headers, and each
		/// header flushes the points gathered since the one before. Example: headers G\D\S1\Q,
		/// G\D\S1\T, G\D\S2\Q give the (group, dataset, station, sensor) indices (0,0,0,0),
		/// (0,0,0,1), (0,0,1,0).
		/// </summary>
		private static void OpenTextTimeSeries(Database database, string filename)
		{
			if (!database.Groups.Any(group => group.Datasets.Any(dataset => dataset.Stations.Any())))
				throw new InvalidOperationException("Database is empty");

			try
			{
				using (StreamReader reader = new StreamReader(new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read)))
				{
					if (reader.EndOfStream)
					{
						throw new Exception("File is empty");
					}

					char[] splitLine = new[] { '\t', ';' };
					int lastGroupIndex = -1;
					int currentDatasetIndex = 0;
					int currentStationIndex = 0;
					int currentSensorIndex = 0;
					string currentGroupName = string.Empty;
					string currentDatasetName = string.Empty;
					string currentStationName = string.Empty;
					string currentSensorName = string.Empty;

					TimeSeriesData data = new TimeSeriesData();
					do
					{
						string line = reader.ReadLine();
						if (line != null)
						{
							// Check for end of series
							string[] lineFields = line.Split(Convert.ToChar(@"\"));
							if (lineFields.Length == 4)
							{
								// Nothing is flushed at the first header, since no series has been
								// read yet.
								if (lastGroupIndex >= 0)
								{
									// Update the time series to database
									DatabaseService.SetDatabaseValues(database, currentGroupName, lastGroupIndex, currentDatasetName, currentDatasetIndex, currentStationName, currentStationIndex, currentSensorName, currentSensorIndex, data);
								}

								// Checks the header
								if (currentGroupName != lineFields[0])
								{
									currentGroupName = lineFields[0];
									lastGroupIndex++;

									currentDatasetIndex = 0;
									currentStationIndex = 0;
									currentSensorIndex = 0;
								}
								else if (currentDatasetName != lineFields[1])
								{
									currentDatasetIndex++;

									currentStationIndex = 0;
									currentSensorIndex = 0;
								}
								else if (currentStationName != lineFields[2])
								{
									currentStationIndex++;

									currentSensorIndex = 0;
								}
								else
								{
									currentSensorIndex++;
								}

								currentDatasetName = lineFields[1];
								currentStationName = lineFields[2];
								currentSensorName = lineFields[3];

								data = new TimeSeriesData();
								continue;
							}

							// Next values
							var lineValue = line.Split(splitLine);
							// Lines that are neither a four-part header nor a two-field value,
							// such as blanks, are ignored.
							if (lineValue.Length == 2)
								data.Add(lineValue[0].DateFromInvariantString(), lineValue[1].SingleFromInvariantString());
						}
					} while (!reader.EndOfStream);

					// The last series has no header after it, so it is flushed here.
					DatabaseService.SetDatabaseValues(database, currentGroupName, lastGroupIndex, currentDatasetName, currentDatasetIndex, currentStationName, currentStationIndex, currentSensorName, currentSensorIndex, data);
				}
			}
			catch (Exception ex)
			{
				throw new InvalidOperationException("Database values are not valid", ex);
			}
		}

		/// <summary>
		/// Uses the positions when every name along the path still matches. Otherwise a name
		/// search, which ignores group and dataset names, fills in each dataset the first station
		/// of that name whose same-named sensor has no points yet. A series matching nothing is
		/// dropped.
		/// </summary>
		private static void SetDatabaseValues(Database database, string groupName, int groupIndex, string datasetName, int datasetIndex, string stationName, int stationIndex, string sensorName, int sensorIndex, TimeSeriesData points)
		{
			// Check Group, Dataset, Station and Sensor
			// Required only in case of some modification done in the database file.
			if (groupIndex < database.Groups.Count && database.Groups[groupIndex].Name == groupName)
			{
				Group group = database.Groups[groupIndex];
				if (group.Name == groupName && datasetIndex >= 0 && datasetIndex < group.Datasets.Count && group.Datasets[datasetIndex].Name == datasetName)
				{
					Dataset dataset = group.Datasets[datasetIndex];
					if (dataset.Name == datasetName && stationIndex >= 0 && stationIndex < dataset.Stations.Count && dataset.Stations[stationIndex].Name == stationName)
					{
						Station station = dataset.Stations[stationIndex];
						if (station.Name == stationName && sensorIndex < station.Sensors.Count && station.Sensors[sensorIndex].Name == sensorName)
						{
							station.Sensors[sensorIndex].SetPoints(points);
							return;
						}
					}
				}
			}

			foreach (Group gp in database.Groups)
			{
				foreach (Dataset ds in gp.Datasets)
				{
					foreach (Sensor sensor in ds.Stations.Where(station => station.Name == stationName)
														 .Select(station => station.Sensors.FirstOrDefault(s => s.Name == sensorName && !s.Points.Any()))
														 .Where(sensor => sensor != null))
					{
						sensor.SetPoints(points);
						break;
					}
				}
			}
		}

		/// <summary>
		/// Also sets DataFormat from the companion found, which decides how ExportDataset later
		/// rewrites the dataset.
		/// </summary>
		private void OpenTimeSeries(Dataset dataset)
		{
			string fileNameData = Path.ChangeExtension(dataset.FileName, DatabaseService.strDatasetBinaryExtension);
			string fileNameText = Path.ChangeExtension(dataset.FileName, DatabaseService.strDatasetTextExtension);

			if (File.Exists(fileNameData))
			{
				DatabaseService.OpenBinaryTimeSeries(dataset, fileNameData);
				dataset.DataFormat = FileFormatEnum.DSB;
			}
			else if (File.Exists(fileNameText))
			{
				DatabaseService.OpenTextTimeSeries(dataset, fileNameText);
				dataset.DataFormat = FileFormatEnum.DST;
			}
		}

		private static void OpenBinaryTimeSeries(Dataset dataset, string filename)
		{
			try
			{
				using (FileStream fileStream = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read))
				{
					if (fileStream.Length > 0)
					{
						using (BinaryReader reader = new BinaryReader(fileStream))
						{
							foreach (Station station in dataset.Stations)
							{
								foreach (Sensor sensor in station.Sensors)
								{
									TimeSeriesCompactor compactor = new TimeSeriesCompactor(sensor.Points);

									compactor.Read(reader);
								}
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				throw new InvalidOperationException(string.Format("Failed to open dataset values of '{0}'", filename), ex);
			}
		}

		/// <summary>
		/// Same scheme as the database reader with "station\sensor" headers; blank lines are
		/// skipped.
		/// </summary>
		private static void OpenTextTimeSeries(Dataset dataset, string filename)
		{
			if (!dataset.Stations.Any())
			{
				throw new InvalidOperationException("Dataset is empty");
			}

			try
			{
				using (StreamReader reader = new StreamReader(new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read), Encoding.UTF8))
				{
					if (reader.EndOfStream)
						throw new Exception("File is empty");

					char[] splitLine = new[] { '\t', ';' };
					int lastStationIndex = -1;
					int currentStationIndex = 0;
					int currentSensorIndex = 0;
					string currentStationName = string.Empty;
					string currentSensorName = string.Empty;

					TimeSeriesData data = new TimeSeriesData();
					do
					{
						string line = reader.ReadLine();
						if (string.IsNullOrEmpty(line))
							continue;

						// Check for end of series
						string[] lineFields = line.Split(Convert.ToChar(@"\"));
						if (lineFields.Length == 2)
						{
							if (lastStationIndex >= 0)
							{
								// Update the time series to dataset
								DatabaseService.SetDatasetValues(dataset, currentStationName, lastStationIndex, currentSensorName, currentSensorIndex, data);
							}

							// Checks the header
							if (currentStationName != lineFields[0])
							{
								currentStationName = lineFields[0];
								lastStationIndex++;
								currentSensorIndex = 0;
							}
							else
							{
								currentSensorIndex++;
							}

							currentSensorName = lineFields[1];

							data = new TimeSeriesData();
							continue;
						}

						// Next values
						string[] lineValue = line.Split(splitLine);

						if (lineValue.Length == 2)
							data.Add(lineValue[0].DateFromInvariantString(), lineValue[1].SingleFromInvariantString());
					} while (!reader.EndOfStream);

					DatabaseService.SetDatasetValues(dataset, currentStationName, lastStationIndex, currentSensorName, currentSensorIndex, data);
				}
			}
			catch (Exception ex)
			{
				throw new InvalidOperationException("Dataset values are not valid", ex);
			}
		}

		/// <summary>
		/// Tries the position with a name check first, then the first same-named station whose
		/// same-named sensor is still empty; a series matching nothing is dropped.
		/// </summary>
		private static void SetDatasetValues(Dataset dataset, string stationName, int stationIndex, string sensorName, int sensorIndex, TimeSeriesData points)
		{
			// Check Station and Sensor.
			// Required only in case of some modification done in the dataset file.
			if (stationIndex < dataset.Stations.Count)
			{
				Station station = dataset.Stations[stationIndex];
				if (station.Name == stationName && sensorIndex < station.Sensors.Count && station.Sensors[sensorIndex].Name == sensorName)
				{
					station.Sensors[sensorIndex].SetPoints(points);
					return;
				}
			}

			foreach (Sensor sensor in dataset.Stations.Where(station => station.Name == stationName)
												 .Select(station => station.Sensors.FirstOrDefault(s => s.Name == sensorName && !s.Points.Any()))
												 .Where(sensor => sensor != null))
			{
				sensor.SetPoints(points);
				break;
			}
		}

		/// <summary>
		/// Name, FileName and DataFormat come from the path, not from the JSON content.
		/// </summary>
		private Dataset DatasetFromJson(string fileName)
		{
			Dataset ds = null;

			using (StreamReader sr = File.OpenText(fileName))
			{
				// Dates are parsed as DateTimeOffset and keep the offset written in the file
				// instead of being shifted to local time.
				JsonSerializer serializer = new JsonSerializer
				{
					DateTimeZoneHandling = DateTimeZoneHandling.RoundtripKind,
					DateParseHandling = DateParseHandling.DateTimeOffset
				};

				ds = serializer.Deserialize(sr, typeof(Dataset)) as Dataset;

				ds.FileName = fileName;
				ds.Name = Path.GetFileNameWithoutExtension(fileName);
				ds.DataFormat = FileFormatEnum.JSON;

				// All sensors must share one time offset, which becomes the dataset's offset. An empty
				// series has no date to take an offset from, so it is left out and takes the dataset's;
				// with no points at all, the dataset keeps the offset it was read with.
				TimeSpan[] aDiffTimeSpan = ds.Stations.SelectMany(s => s.Sensors.Where(se => se.Points.Count > 0).Select(se => se.Points.TimeOffset)).Distinct().ToArray();
				if (aDiffTimeSpan.Count() > 1)
				{
					throw new InvalidOperationException(string.Format("Dataset {0} cannot have many time offsets", ds.Name));
				}
				if (aDiffTimeSpan.Length > 0) ds.TimeOffset = aDiffTimeSpan[0];
				foreach (Sensor sensor in ds.Stations.SelectMany(st => st.Sensors)) sensor.Points.TimeOffset = ds.TimeOffset;
			}

			return ds;
		}

		/// <summary>
		/// Accepts only .dsx, .dbx, .csv and .json, compared case-sensitively. The same check
		/// serves database and dataset names, so a .dbx name also passes for a dataset export.
		/// </summary>
		private bool IsValidFilename(string filename)
		{
			// Checks the filename is valid
			if (string.IsNullOrEmpty(filename))
			{
				return false;
			}

			Regex containsABadCharacter = new Regex("[" + Regex.Escape(new string(Path.GetInvalidPathChars())) + "]");
			if (containsABadCharacter.IsMatch(filename))
			{
				return false;
			}

			// Checks file extension
			if ((Path.GetExtension(filename) != DatabaseService.strDatasetExtension)
				&& (Path.GetExtension(filename) != DatabaseService.strDatabaseExtension)
				&& (Path.GetExtension(filename) != DatabaseService.strCsvExtension)
				&& (Path.GetExtension(filename) != DatabaseService.strJsonExtension))
			{
				return false;
			}

			return true;
		}

		public void OnDatabaseChanged()
		{
			if (DatabaseChangedEvent != null)
			{
				DatabaseChangedEvent(this, EventArgs.Empty);
			}
		}

		/// <summary>
		/// Shared handler for the Selections list and every selection in it. When selections are
		/// added or removed, it attaches or detaches itself. Changes inside a selection carry
		/// TimeSeries items, which OfType filters out. DatabaseChanged is raised either way.
		/// </summary>
		private void OnDatabaseSelectionsChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			if (e.OldItems != null)
			{
				foreach (TimeSeriesCollection selection in e.OldItems.OfType<TimeSeriesCollection>())
				{
					selection.CollectionChanged -= new NotifyCollectionChangedEventHandler(OnDatabaseSelectionsChanged);
				}
			}

			if (e.NewItems != null)
			{
				foreach (TimeSeriesCollection selection in e.NewItems.OfType<TimeSeriesCollection>())
				{
					selection.CollectionChanged += new NotifyCollectionChangedEventHandler(OnDatabaseSelectionsChanged);
				}
			}

			OnDatabaseChanged();
		}

		#endregion Private Method(s)

		#endregion Method(s)
	}
}
