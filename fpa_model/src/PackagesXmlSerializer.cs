namespace fpa_model
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Linq;
	using System.Text;
	using System.Xml;
	using lw.log;
	using System.Xml.Serialization;

	/// <summary>
	/// Serializes PackagesXml objects to and from XML.
	/// </summary>
	public static class PackagesXmlSerializer
	{
		/// <summary>
		/// Add a package to a packages.xml file.
		/// </summary>
		/// <param name="package">The package to add.</param>
		/// <param name="xmlFile">The packages.xml file path to add the package to.</param>
		public static void Add(PackageXml package, string xmlFile)
		{
			Log.Info("fp_model.PackagesXmlSerializer.Add");
			Log.Debug($"   xmlFile       : {xmlFile}");
			Log.Debug($"   Id            : {package.Id}");

			// With no existing file, the saved list holds only the new package.
			List<PackageXml> packages = new List<PackageXml>();
			if (File.Exists(xmlFile))
			{
				// The whole file is read and rewritten to add one entry. Nothing checks for
				// duplicates, so adding the same Id twice stores it twice.
				packages = Load(xmlFile)
					?? new List<PackageXml>(); 
			}

			packages.Add(package);

			Save(packages, xmlFile);
		}

		/// <summary>
		/// Loads the packages from an xml file.
		/// </summary>
		/// <param name="xmlFile">The XML file path.</param>
		/// <returns>A list of packages.</returns>
		public static List<PackageXml> Load(string xmlFile)
		{
			Log.Info("fp_model.PackagesXmlSerializer.Load");
			Log.Debug($"   xmlFile : {xmlFile}");

			// A missing file throws ArgumentException instead of returning an empty list. Callers
			// such as Add check existence first.
			if (!File.Exists(xmlFile))
			{
				throw new ArgumentException($"xmlFile: '{xmlFile}' does not exist");
			}

			return Deserialize<List<PackageXml>>(xmlFile);
		}

		/// <summary>
		/// Loads the packages from an xml string.
		/// </summary>
		/// <param name="content">The XML file content.</param>
		/// <returns>A list of packages.</returns>
		public static List<PackageXml>? LoadFromString(string content)
		{
			Log.Info("fp_model.PackagesXmlSerializer.LoadFromString");

			// Null or empty content returns null without calling the serializer. Malformed
			// non-empty XML still throws from Deserialize.
			if (string.IsNullOrEmpty(content))
			{
				return null;
			}

			return DeserializeFromString<List<PackageXml>>(content);
		}

		/// <summary>
		/// Saves the specified list of packages to an xml file.
		/// </summary>
		/// <param name="packagesXml">The packages.</param>
		/// <param name="xmlFile">The XML file path.</param>
		/// <exception cref="System.IO.FileNotFoundException">Thrown when the specified xmlFile does not exist after save.</exception>
		public static void Save(List<PackageXml> packagesXml, string xmlFile)
		{
			Log.Info("fp_model.PackagesXmlSerializer.Save");
			Log.Debug($"   xmlFile       : {xmlFile}");
			Log.Debug($"   Ids           : {string.Join(',', packagesXml.Select((x) => x.Id ?? "" ))}");

			if (File.Exists(xmlFile))
			{
				File.Move(xmlFile, $"{xmlFile}.old", true);
			}

			// GetDirectoryName gives null for a root path, so the null is replaced with an empty
			// string.
			string? xmlDir = Path.GetDirectoryName(xmlFile);
			if (xmlDir == null)
			{
				xmlDir = "";
			}

			// An empty xmlDir from a bare file name is the current directory, which exists.
			if (xmlDir != "" && !Directory.Exists(xmlDir))
			{
				Directory.CreateDirectory(xmlDir);
			}

			Serialize(packagesXml, xmlFile);

			if (!File.Exists(xmlFile))
			{
				throw new FileNotFoundException($"xmlFile: '{xmlFile}' was not found");
			}

			// The backup is removed only after the new file is confirmed to exist. On any earlier
			// exception the .old copy remains.
			if (File.Exists(xmlFile + ".old"))
			{
				File.Delete(xmlFile + ".old");
			}
		}

		/// <summary>
		/// Saves the list of packages to a string using UTF-8 encoding.
		/// </summary>
		/// <param name="packagesXml">The list of packages.</param>
		/// <returns>The Packages.xml escaped for an XML document using UTF-8 encoding.</returns>
		/// <exception cref="System.IO.FileNotFoundException"></exception>
		public static string SaveToString(List<PackageXml> packagesXml)
		{
			Log.Info("fp_model.PackagesXmlSerializer.SaveToString");
			Log.Debug($"   Ids           : {string.Join(',', packagesXml.Select((x) => x.Id))}");

			return SerializeToString(packagesXml);
		}

		/// <summary>
		/// Deletes the specified XML file.
		/// </summary>
		/// <param name="xmlFile">The XML file path.</param>
		/// <exception cref="System.ArgumentException">Thrown when the specified xmlFile does not exist.</exception>
		public static void Delete(string xmlFile)
		{
			Log.Info("fp_model.PackagesXmlSerializer.Delete");
			Log.Debug($"   xmlFile : {xmlFile}");

			if (!File.Exists(xmlFile))
			{
				throw new ArgumentException($"xmlFile: '{xmlFile}' does not exist");
			}

			File.Delete(xmlFile);
		}

		/// <summary>
		/// Serializes a list of PackageXml objects to XML and writes it to a file.
		/// </summary>
		/// <typeparam name="T">The PackageXml objects.</typeparam>
		/// <param name="obj">The objects.</param>
		/// <param name="file">The file path to write the XML to.</param>
		internal static void Serialize<T>(T obj, string file)
		{
			var settings = new XmlWriterSettings()
			{
				Indent = true,
				Encoding = Encoding.UTF8
			};

			XmlSerializer serializer = new XmlSerializer(typeof(T));
			var ns = new XmlSerializerNamespaces();
			// An empty prefix mapped to an empty namespace stops XmlSerializer from adding the
			// default xsi and xsd declarations to the root element.
			ns.Add(String.Empty, String.Empty);

			using (XmlWriter writer = XmlWriter.Create(file, settings))
			{
				serializer.Serialize(writer, obj, ns);
			}
		}

		/// <summary>
		/// Serializes a list of PackageXml objects to XML that is escaped using UTF-8.
		/// </summary>
		/// <typeparam name="T">The PackageXML objects.</typeparam>
		/// <param name="obj">The list of PackageXML objects.</param>
		/// <returns>The Packages.xml sseialized to a string that has been escaped using UTF-8.</returns>
		internal static string SerializeToString<T>(T obj)
		{
			XmlSerializer serializer = new XmlSerializer(typeof(T));
			var ns = new XmlSerializerNamespaces();
			ns.Add(String.Empty, String.Empty);

			// A plain StringWriter reports UTF-16, so the XML declaration would say utf-16.
			// Overriding Encoding makes the string declare utf-8 instead.
			using (var textWriter = new Utf8StringWriter())
			{
				serializer.Serialize(textWriter, obj, ns);
				return textWriter.ToString();
			}
		}

		/// <summary>
		/// StringWriter with UTF-8 encoding.
		/// </summary>
		private sealed class Utf8StringWriter : StringWriter
		{
			public override Encoding Encoding
			{
				get { return Encoding.UTF8; }
			}
		}

		/// <summary>
		/// Deserializes an XML file to a PackageXml object.
		/// </summary>
		/// <typeparam name="T">The PackageXml type.</typeparam>
		/// <param name="file">The file path.</param>
		/// <returns>The deserialized package.</returns>
		internal static T Deserialize<T>(string file)
			where T : class
		{
			XmlSerializer serializer = new XmlSerializer(typeof(T));

			// Support files declared with Windows-1252 encoding.
			var windows1252 = "encoding=\"Windows-1252\"?>";
			// Only the first line is checked for the exact text encoding="Windows-1252"?>. A
			// different case or quoting falls through to the default reader. An empty file makes
			// First throw InvalidOperationException. GetEncoding(1252) needs the code-pages
			// provider, so it is registered first.
			if (File.ReadLines(file).First().Contains(windows1252))
			{
				Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
				using (StreamReader reader = new StreamReader(file, System.Text.Encoding.GetEncoding(1252)))
					return (T)serializer.Deserialize(reader)!;
			}

			// The default StreamReader detects a BOM and otherwise assumes UTF-8.
			using (StreamReader reader = new StreamReader(file))
				return (T)serializer.Deserialize(reader)!;
		}

		/// <summary>
		/// Deserializes an XML string to a PackageXml object.
		/// </summary>
		/// <typeparam name="T">The PackageXml type.</typeparam>
		/// <param name="content">The XML string.</param>
		/// <returns>The deserialized package.</returns>
		private static T DeserializeFromString<T>(string content)
			where T : class
		{
			XmlSerializer serializer = new XmlSerializer(typeof(T));

			using (var reader = new StringReader(content))
				return (T)serializer.Deserialize(reader)!;
		}
	}
}
