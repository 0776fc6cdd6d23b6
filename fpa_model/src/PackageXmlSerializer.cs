namespace fpa_model
{
	using System;
	using System.IO;
	using lw.log;

	/// <summary>
	/// Serializes a single PackageXml object to and from XML.
	/// </summary>
	public static class PackageXmlSerializer
	{
		/// <summary>
		/// Loads a package from an xml file.
		/// </summary>
		/// <param name="xmlFile">The XML file path.</param>
		/// <returns>The package.</returns>
		/// <exception cref="System.ArgumentException">Thrown when the specified xmlFile does not exist.</exception>
		public static PackageXml Load(string xmlFile)
		{
			Log.Info("fp_model.PackageXmlSerializer.Load");
			Log.Debug($"   xmlFile : {xmlFile}");

			if (!File.Exists(xmlFile))
			{
				throw new ArgumentException($"xmlFile: '{xmlFile}' does not exist");
			}

			return PackagesXmlSerializer.Deserialize<PackageXml>(xmlFile);
		}

		/// <summary>
		/// Saves the package to an xml file.
		/// </summary>
		/// <param name="packageXml">The package.</param>
		/// <param name="xmlFile">The XML file path.</param>
		/// <exception cref="System.IO.FileNotFoundException">Thrown when the specified xmlFile does not exist after save.</exception>
		public static void Save(PackageXml packageXml, string xmlFile)
		{
			Log.Info("fp_model.PackageXmlSerializer.Save");
			Log.Debug($"   xmlFile       : {xmlFile}");
			Log.Debug($"   Id            : {packageXml.Id}");

			string xmlDir = Path.GetDirectoryName(xmlFile) ?? "";
			if (xmlDir != "" && !Directory.Exists(xmlDir))
			{
				Directory.CreateDirectory(xmlDir);
			}

			PackagesXmlSerializer.Serialize(packageXml, xmlFile);

			if (!File.Exists(xmlFile))
			{
				throw new FileNotFoundException($"xmlFile: '{xmlFile}' was not found");
			}
		}

		/// <summary>
		/// Saves the package to a string using UTF-8 encoding.
		/// </summary>
		/// <param name="packageXml">The package.</param>
		/// <returns>The package xml declared as UTF-8.</returns>
		public static string SaveToString(PackageXml packageXml)
		{
			Log.Info("fp_model.PackageXmlSerializer.SaveToString");
			Log.Debug($"   Id            : {packageXml.Id}");

			return PackagesXmlSerializer.SerializeToString(packageXml);
		}

		/// <summary>
		/// Deletes the specified XML file.
		/// </summary>
		/// <param name="xmlFile">The XML file path.</param>
		/// <exception cref="System.ArgumentException">Thrown when the specified xmlFile does not exist.</exception>
		public static void Delete(string xmlFile)
		{
			PackagesXmlSerializer.Delete(xmlFile);
		}
	}
}
