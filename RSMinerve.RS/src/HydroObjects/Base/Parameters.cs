using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using RSMinerve.Base;
using RSMinerve.Base.Converters;

namespace RSMinerve.RS.HydroObjects.Base
{
	/// <summary>
	/// Ordered list of parameters; name lookups take the first match, so a later parameter with a
	/// duplicate name is never returned by Find.
	/// </summary>
	public class Parameters : List<Parameter>
	{
		/// <summary>
		/// Initializes the list of parameters
		/// </summary>
		public Parameters()
		{
			// Both lists are cleared at the start of each Read and are filled only by the XML
			// name-matching mode.
			NotFoundParameters = new List<Tuple<string, double>>();
			UnreadParameters = new List<Parameter>();
		}

		/// <summary>
		/// Determines whether the parameters must be created from the file
		/// </summary>
		public bool MustBeCreated { get; set; }

		/// <summary>
		/// Determine whether the parameters must be saved
		/// </summary>
		public bool MustBeSaved { get; set; }

		/// <summary>
		/// List of parameters to be select in the user interface
		/// </summary>
		public List<string> Names
		{
			get { return this.Select(parameter => parameter.Name).ToList(); }
		}

		/// <summary>
		/// Parameters read from a file for which no corresponding structure parameter could be established from their name
		/// </summary>
		public List<Tuple<string, double>> NotFoundParameters { get; }

		/// <summary>
		/// Parameters existing in a structure for which a corresponding parameter could not be identified in the parameters
		/// from the file
		/// </summary>
		public List<Parameter> UnreadParameters { get; }

		/// <summary>
		/// Get each parameter type only once
		/// </summary>
		public List<CategoryEnum> UniqueTypes
		{
			get
			{
				// Categories come out in order of first appearance.
				List<CategoryEnum> types = new List<CategoryEnum>();
				foreach (Parameter p in this)
					if (!types.Contains(p.Type))
						types.Add(p.Type);

				return types;
			}
		}

		/// <summary>
		/// Return the parameters with a given position
		/// </summary>
		/// <param name="position">Position of the parameters to be selected</param>
		public Parameters GetByPosition(ParameterPosition position)
		{
			Parameters parameters = new Parameters();
			parameters.AddRange(this.Where(parameter => parameter.Position == position));
			return parameters;
		}

		public Parameters GetByPosition(ParameterPosition position, ParameterPosition orPosition)
		{
			Parameters parameters = new Parameters();
			parameters.AddRange(this.Where(parameter => parameter.Position == position || parameter.Position == orPosition));
			return parameters;
		}

		/// <summary>
		/// Checks if a parameter type already exists
		/// </summary>
		internal bool Exists(CategoryEnum type, string name)
		{
			return this.Any(parameter => parameter.Type == type & parameter.Name == name);
		}

		internal bool Exists(CategoryEnum type)
		{
			return this.Any(parameter => parameter.Type == type);
		}

		internal bool Exists(string name)
		{
			return this.Any(parameter => parameter.Name == name);
		}

		/// <summary>
		/// Checks if the type already has multiple sets of parameters
		/// </summary>
		internal bool HasMultipleParametersOfType(CategoryEnum type)
		{
			return this.Count(parameter => parameter.Type == type) > 1;
		}

		/// <summary>
		/// Lists all the parameters with similar types
		/// </summary>
		internal List<string> NamesOfSameType(CategoryEnum type)
		{
			return this.Where(parameter => parameter.Type == type).Select(parameter => parameter.Name).ToList();
		}

		// Find parameter by name or default to null
		internal Parameter Find(string name)
		{
			return this.FirstOrDefault(parameter => parameter.Name == name);
		}

		internal Parameter Find(CategoryEnum type)
		{
			return this.FirstOrDefault(parameter => parameter.Type == type);
		}

		/// <summary>
		/// Layout: header, release, MustBeCreated, count, then count parameter blocks. MustBeSaved
		/// must be set before calling, as it picks how each block is read.
		/// </summary>
		[Obsolete("Read(StreamReader sr) is obsolete, please use Read(XmlReader xmlReader) instead.", false)]
		internal void Read(StreamReader sr)
		{
			NotFoundParameters.Clear();
			UnreadParameters.Clear();
			sr.ReadLine(); // Parameters
			sr.ReadLine(); // release
			MustBeCreated = Convert.ToBoolean(sr.ReadLine());
			int count = Convert.ToInt32(sr.ReadLine());
			if (MustBeCreated)
			{
				Clear();
				for (int i = 0; i <= count - 1; i++)
				{
					Parameter parameter = new Parameter();
					parameter.Read(sr, MustBeSaved);
					Add(parameter);
				}
			}
			else
			{
				for (int i = 0; i <= count - 1; i++)
				{
					// Blocks are matched by position: with a count of 3 and two parameters, the
					// third block goes into a throwaway so the stream stays aligned; with fewer
					// blocks the trailing parameters keep their values.
					if (i < Count)
					{
						this[i].Read(sr, MustBeSaved);
					}
					else
					{
						Parameter dumParam = new Parameter();
						dumParam.Read(sr, MustBeSaved);
					}
				}
			}
		}

		[Obsolete("Write(StreamWriter sw) is obsolete, please use Write(XmlWriter xmlWriter) instead.")]
		internal void Write(StreamWriter sw)
		{
			sw.WriteLine("Parameters"); // Saved as a private field. No right to modify or delete.
			sw.WriteLine("4.001"); // Saved as a private field. No right to modify or delete.
			// Written as True or False, which Convert.ToBoolean reads back.
			sw.WriteLine(MustBeCreated); // must be a boolean
			sw.WriteLine(Count);
			foreach (Parameter parameter in this)
			{
				parameter.Write(sw);
			}
		}

		/// <summary>
		/// The mode comes from MustBeCreated and MustBeSaved as set by the caller; the
		/// MustBeCreated element in the file is skipped here.
		/// </summary>
		internal virtual void Read(XmlReader xmlReader)
		{
			NotFoundParameters.Clear();
			UnreadParameters.Clear();
			if (xmlReader.IsEmptyElement)
			{
				return;
			}
			XmlReader subReader = xmlReader.ReadSubtree();
			subReader.Read(); // needed to avoid an infinite loop
			// The list is rebuilt from the file's Parameter elements.
			if (MustBeCreated)
			{
				Clear();
				while (subReader.Read())
				{
					if (!subReader.IsStartElement() || subReader.IsEmptyElement)
						continue;
					if (subReader.Name == "Parameter")
					{
						Parameter parameter = new Parameter();
						parameter.Read(subReader);
						Add(parameter);
					}
				}
			}
			else
			{
				if (MustBeSaved)
				{
					int i = 0;
					while (subReader.Read())
					{
						if (!subReader.IsStartElement() || subReader.IsEmptyElement)
							continue;
						if (subReader.Name == "Parameter")
						{
							// Matched by position; file entries beyond Count are ignored and i
							// advances only on a match.
							if (i < Count)
							{
								this[i].Read(subReader);
								i++;
							}
						}
					}
				}
				else
				{
					// if not mustBeSaved then parameters in file are matched to structure's ones.
					// If no match then stored in NotFoundParameters for user decision
					List<Tuple<string, double>> xmlParameters = new List<Tuple<string, double>>();
					// A file entry without Name is kept with an empty name, one without Value with
					// 0.
					while (subReader.Read())
					{
						if (!subReader.IsStartElement() ||
						    subReader.Name != "Parameter" || subReader.IsEmptyElement)
							continue;
						string tmpName = string.Empty;
						double tmpValue = 0;
						XmlReader paramSubReader = subReader.ReadSubtree();
						while (paramSubReader.Read())
						{
							if (!paramSubReader.IsStartElement() || paramSubReader.IsEmptyElement)
								continue;
							switch (paramSubReader.Name)
							{
								case "Name":
									if (paramSubReader.Read())
									{
										tmpName = paramSubReader.Value.Trim('\n');
									}
									break;
								case "Value":
									if (paramSubReader.Read())
									{
										tmpValue =
											RSApplication.DoubleFromInvariantString(paramSubReader.Value.Trim('\n'));
									}
									break;
								default:
									break;
							}
						}
						paramSubReader.Close();
						xmlParameters.Add(new Tuple<string, double>(tmpName, tmpValue));
						// Make a reference list of parameters from the xml for future checking
					}

					// Update known structural parameters
					foreach (Tuple<string, double> xmlParam in xmlParameters)
					{
						// Duplicate names in the file all update the first matching parameter, the
						// last value winning.
						Parameter parameter = Find(xmlParam.Item1);
						if (parameter != null)
						{
							parameter.Value = xmlParam.Item2;
						}
						else
						{
							// If cannot find the matching structural parameter, store and checkwith user for future decision
							NotFoundParameters.Add(xmlParam);
						}
					}

					// Start checking parameters in struct for ungotten/unread xml values
					foreach (Parameter parameter in this)
					{
						// All xml names checked, so add this one to unread
						if (xmlParameters.All(x => x.Item1 != parameter.Name))
						{
							UnreadParameters.Add(parameter);
						}
					}
				}
			}
			subReader.Close();
		}

		internal void Write(string name, XmlWriter xmlWriter)
		{
			// An empty list writes no element at all.
			if (this.Any())
			{
				xmlWriter.WriteStartElement(name);
				if (MustBeCreated)
				{
					// Written only when true.
					xmlWriter.WriteElementString("MustBeCreated", MustBeCreated.ToString());
				}
				foreach (Parameter parameter in this)
				{
					// MustBeSaved decides whether Type, Unit and Position are written.
					parameter.Write("Parameter", xmlWriter, MustBeSaved);
				}
				xmlWriter.WriteEndElement();
			}
		}
	}
}
