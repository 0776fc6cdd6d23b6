namespace fpa_model
{
	using System;
	using System.Collections.Generic;
	using System.Xml.Serialization;

	/// <summary>
	/// Represents a PackageXml object.
	/// </summary>
	[XmlType("Package")]
	public class PackageXml
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="PackageXml"/> class.
		/// </summary>
		public PackageXml()
		{
			// Version defaults to 2 on every new instance. Deserialization overwrites it when the
			// element carries a Version attribute.
			this.Version = 2;
		}

		/// <summary>
		/// Gets or sets the package schema version. This must be marked as an XmlAttribute and must be first.
		/// </summary>
		/// <value>
		/// The PackageXml version.
		/// </value>
		[XmlAttribute]
		public int Version { get; set; }

		/// <summary>
		/// Gets or sets the unique identifier.
		/// </summary>
		/// <value>
		/// The unique identifier.
		/// </value>
		public string? Id { get; set; }

		/// <summary>
		/// Gets or sets the universally unique identifier.
		/// </summary>
		/// <value>
		/// The universally unique identifier.
		/// </value>
		public Guid Uuid { get; set; }

		/// <summary>
		/// Gets or sets the display name.
		/// </summary>
		/// <value>
		/// The display name.
		/// </value>
		public string? DisplayName { get; set; }

		/// <summary>
		/// Gets or sets the type of the package.
		/// </summary>
		/// <value>
		/// The type of the package.
		/// </value>
		public PackageType PackageType { get; set; }

		/// <summary>
		/// Gets or sets the history.
		/// </summary>
		/// <value>
		/// The history.
		/// </value>
		public List<string>? History { get; set; }

		/// <summary>
		/// Gets or sets the installers.
		/// </summary>
		/// <value>
		/// The installers.
		/// </value>
		public List<string>? Installers { get; set; }

		/// <summary>
		/// Gets or sets the file path.
		/// </summary>
		/// <value>
		/// The file path.
		/// </value>
		public string? FilePath { get; set; }

		/// <summary>
		/// Gets or sets the name of the file.
		/// </summary>
		/// <value>
		/// The name of the file.
		/// </value>
		public string? FileName { get; set; }

		/// <summary>
		/// Gets or sets a value indicating whether to enable VHD compression or not.
		/// </summary>
		/// <value>
		///   <c>true</c> if VHD compression is enabled; otherwise, <c>false</c>.
		/// </value>
		public bool Compression { get; set; }

		/// <summary>
		/// Gets or sets the type of the virtual disk.
		/// </summary>
		/// <value>
		/// The type of the virtual disk.
		/// </value>
		public VirtualDiskType VirtualDiskType { get; set; }

		/// <summary>
		/// Gets or sets the size in gb.
		/// </summary>
		/// <value>
		/// The size in gb.
		/// </value>
		public int SizeInGb { get; set; }

		/// <summary>
		/// Gets or sets the actual size bytes.
		/// </summary>
		/// <value>
		/// The actual size bytes.
		/// </value>
		public long ActualSizeInBytes { get; set; }

		/// <summary>
		/// Gets or sets the icon.
		/// </summary>
		/// <value>
		/// The icon.
		/// </value>
		public byte[]? Icon { get; set; }

		/// <summary>
		/// Gets or sets the date created.
		/// </summary>
		/// <value>
		/// The date created.
		/// </value>
		public DateTime DateCreated { get; set; }

		/// <summary>
		/// Gets or sets the date modified.
		/// </summary>
		/// <value>
		/// The date modified.
		/// </value>
		public DateTime DateModified { get; set; }

		/// <summary>
		/// Gets or sets the flexdisk identifier.
		/// </summary>
		/// <value>
		/// The flexdisk identifier.
		/// </value>
		public string? FlexDiskId { get; set; }

		/// <summary>
		/// Gets or sets the cap metadata identifier.
		/// </summary>
		/// <value>
		/// The cap metadata identifier.
		/// </value>
		public string? CapMetadataId { get; set; }

		/// <summary>
		/// Gets or sets the dependency identifier list.
		/// </summary>
		/// <value>
		/// The dependency identifier list.
		/// </value>
		public List<string>? DependencyIdList { get; set; }
		
		/// <summary>
		/// Gets or sets the dependency name list.
		/// </summary>
		/// <value> The dependency name list. </value>
		public List<string>? DependencyNameList { get; set; }

		/// <summary>
		/// Gets or sets the package links.
		/// </summary>
		/// <value>
		/// The links.
		/// </value>
		public List<PackageLink>? Links { get; set; }

		/// <summary>
		/// Gets or sets the use count.
		/// </summary>
		/// <value>
		/// The use count.
		/// </value>
		public int UseCount { get; set; }

		/// <summary>
		/// Gets or sets a value indicating whether this <see cref="PackageXml"/> is disabled.
		/// </summary>
		/// <value>
		///   <c>true</c> if disabled; otherwise, <c>false</c>.
		/// </value>
		public bool Disabled { get; set; }

		/// <summary>
		/// Gets or sets the description.
		/// </summary>
		/// <value>
		/// The description.
		/// </value>
		public string? Description { get; set; }

		/// <summary>
		/// Gets or sets the version major.
		/// </summary>
		/// <value>
		/// The version major.
		/// </value>
		public int VersionMajor { get; set; }
		
		/// <summary>
		/// Gets or sets the version minor.
		/// </summary>
		/// <value>
		/// The version minor.
		/// </value>
		public int VersionMinor { get; set; }
		
		/// <summary>
		/// Gets or sets the version build.
		/// </summary>
		/// <value>
		/// The version build.
		/// </value>
		public int VersionBuild { get; set; }
		
		/// <summary>
		/// Gets or sets the version revision.
		/// </summary>
		/// <value>
		/// The version revision.
		/// </value>
		public int VersionRevision { get; set; }

		/// <summary>
		/// Gets or sets the PreCacheBlocks.
		/// </summary>
		/// <value>
		/// The PreCacheBlocks.
		/// </value>
		public string? PreCacheBlocks { get; set; }
		
		/// <summary>
		/// Gets or sets the PrePlayBlocks.
		/// </summary>
		/// <value>
		/// The PrePlayBlocks.
		/// </value>
		public string? PrePlayBlocks { get; set; }
	}
}
