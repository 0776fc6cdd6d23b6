namespace fpa_model
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Runtime.CompilerServices;

	/// <summary>
	/// Represents an application package as stored in the database.
	/// </summary>
	public class FlexAppPackage
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="FlexAppPackage"/> class.
		/// </summary>
		public FlexAppPackage()
		{
			// Every string property the database form joins or splits starts empty rather than
			// null. The converters test these with IsNullOrEmpty or length checks, so "" and null
			// give the same result on the way to PackageXml.
			this.Name = "";
			this.Image = "";
			this.History = "";
			this.InstallerNamesAndPaths = "";
			this.AdvancedModeInstallationPath = "";
			this.AdvancedModeInstallationSubFolder = "";
			this.VhdPath = "";
			this.VhdName = "";
			this.FlexDiskId = "";
			// Id, Uuid, the dates, Dependencies, Links and the base-64 block strings get no
			// default here. A new instance keeps null Dependencies and Links until a converter or
			// caller sets them.
			this.WorkingState = FlexAppPackageWorkingState.Unknown;
		}

		/// <summary>
		/// Gets or sets the unique identifier.
		/// </summary>
		/// <value>
		/// The unique identifier.
		/// </value>
		public string Id { get; set; }

		/// <summary>
		/// Gets or sets the universally unique identifier.
		/// </summary>
		/// <value>
		/// The universally unique identifier.
		/// </value>
		public Guid Uuid { get; set; }

		/// <summary>
		/// Gets or sets the name.
		/// </summary>
		/// <value>
		/// The name.
		/// </value>
		public string Name { get; set; }

		/// <summary>
		/// Gets or sets the type of the package.
		/// </summary>
		/// <value>
		/// The type of the package.
		/// </value>
		public PackageType PackageType { get; set; }

		/// <summary>
		/// Gets or sets the history lines.
		/// </summary>
		/// <value>
		/// The history lines.
		/// </value>
		public string History { get; set; }

		/// <summary>
		/// Gets or sets the installer names and paths.
		/// </summary>
		/// <value>
		/// The installer names and paths.
		/// </value>
		public string InstallerNamesAndPaths { get; set; }

		/// <summary>
		/// Gets or sets the package's VHD Path.
		/// </summary>
		public string VhdPath { get; set; }

		/// <summary>
		/// Gets or sets the name of the VHD.
		/// </summary>
		/// <value>
		/// The name of the VHD.
		/// </value>
		public string VhdName { get; set; }

		/// <summary>
		/// Gets or sets a value indicating whether VHD compression is enabled or not.
		/// </summary>
		/// <value>
		///   <c>true</c> if VHD compression is enabled; otherwise, <c>false</c>.
		/// </value>
		public bool VhdCompression { get; set; }

		/// <summary>
		/// Gets or sets the type of the VHD.
		/// </summary>
		/// <value>
		/// The type of the VHD.
		/// </value>
		public VirtualDiskType VhdType { get; set; }

		/// <summary>
		/// Gets or sets the VHD size in gb.
		/// </summary>
		/// <value>
		/// The VHD size in gb.
		/// </value>
		public int VhdSizeInGb { get; set; }

		/// <summary>
		/// Gets or sets the actual packaged size bytes.
		/// </summary>
		/// <value>
		/// The actual packaged size bytes.
		/// </value>
		public long ActualSizeInBytes { get; set; }

		/// <summary>
		/// Gets or sets the image.
		/// </summary>
		/// <value>
		/// The image.
		/// </value>
		public string Image { get; set; }

		/// <summary>
		/// Gets or sets the date created.
		/// </summary>
		/// <value>
		/// The date created.
		/// </value>
		public DateTime DateCreated { get; set; }

		/// <summary>
		/// Gets or sets the date last modified.
		/// </summary>
		/// <value>
		/// The date last modified.
		/// </value>
		public DateTime DateLastModified { get; set; }

		/// <summary>
		/// Gets or sets the flex vhd id.
		/// </summary>
		/// <value>
		/// The flex vhd id.
		/// </value>
		public string FlexDiskId { get; set; }

		/// <summary>
		/// Gets or sets the state of the working.
		/// </summary>
		/// <value>
		/// The state of the working.
		/// </value>
		public FlexAppPackageWorkingState WorkingState { get; set; }

		/// <summary>
		/// Gets or sets the cap metadata identifier.
		/// </summary>
		/// <value>
		/// The cap metadata identifier.
		/// </value>
		public string CapMetadataId { get; set; }

		/// <summary>
		/// Key is dependency Id, Value is dependency Name
		/// </summary>
		public Dictionary<string, string> Dependencies { get; set; }

		/// <summary>
		/// Gets or sets the package links.
		/// </summary>
		/// <value>
		/// The links.
		/// </value>
		public List<PackageLink> Links { get; set; }

		/// <summary>
		/// Gets or sets a value indicating whether this <see cref="FlexAppPackage"/> is disabled.
		/// </summary>
		/// <value>
		///   <c>true</c> if disabled; otherwise, <c>false</c>.
		/// </value>
		public bool Disabled { get; set; }

		/// <summary>
		/// Gets or sets the number of times this package has been used in a session.
		/// </summary>
		/// <value>
		/// The number of times this package has been used in a session.
		/// </value>
		public int UseCount { get; set; }

		/// <summary>
		/// Gets or sets the advanced mode 'Install To:' setting.
		/// </summary>
		/// <value>
		/// The advanced mode installation path.
		/// </value>
		public string AdvancedModeInstallationPath { get; set; }

		/// <summary>
		/// Gets or sets the advanced mode 'Install Into Sub Folder:' setting.
		/// </summary>
		/// <value>
		/// The advanced mode installation sub folder.
		/// </value>
		public string AdvancedModeInstallationSubFolder { get; set; }

		/// <summary>
		/// Gets or sets the .flexapp version major.
		/// </summary>
		/// <value>
		/// The package's .flexapp version major.
		/// </value>
		public int VersionMajor { get; set; }

		/// <summary>
		/// Gets or sets the .flexapp version minor.
		/// </summary>
		/// <value>
		/// The package's .flexapp version minor.
		/// </value>
		public int VersionMinor { get; set; }

		/// <summary>
		/// Gets or sets the .flexapp version build.
		/// </summary>
		/// <value>
		/// The package's .flexapp version build.
		/// </value>
		public int VersionBuild { get; set; }

		/// <summary>
		/// Gets or sets the .flexapp version revision.
		/// </summary>
		/// <value>
		/// The package's .flexapp version revision.
		/// </value>
		public int VersionRevision { get; set; }

		/// <summary>
		/// Gets or sets the description.
		/// </summary>
		/// <value>
		/// The description.
		/// </value>
		public string Description { get; set; }

		/// <summary>
		/// Gets or sets the precache blocks.
		/// </summary>
		/// <value>
		/// The precache blocks as base-64 encoded string.
		/// </value>
		public string PreCacheBlocks { get; set; }

		/// <summary>
		/// Gets or sets the preplay blocks.
		/// </summary>
		/// <value>
		/// The preplay blocks as base-64 encoded string.
		/// </value>
		public string PrePlayBlocks { get; set; }
	}

	/// <summary>
	/// Converts between the database form (FlexAppPackage) and the XML form (PackageXml). It also
	/// normalises the package type before it is stored.
	/// </summary>
	public static class PackageConverter
	{
		/// <summary>
		/// Fix a FAP before it is saved to the database.
		/// </summary>
		/// <param name="fap">The flex app package.</param>
		public static void Fix(FlexAppPackage fap)
		{
			// Convert from VHDX to VHD.
			// DPO-9251: We do not support VHDX packages, but old packages in the database might still be VHDX.
			fap.PackageType = fap.PackageType == PackageType.Vhdx ? PackageType.Vhd : fap.PackageType;
		}

		/// <summary>
		/// Convert from a PackageXml to a FlexAppPackage.
		/// </summary>
		/// <param name="p">The PackageXML.</param>
		/// <returns>A FlexAppPackage.</returns>
		public static FlexAppPackage? Convert(PackageXml? p)
		{
			// A null input gives a null result, never an empty package. Callers must handle null
			// from either Convert overload.
			if (p == null)
			{
				return null;
			}

			// History and installers are lists in XML but newline-joined strings in the database.
			// For example ["a", "b"] becomes "a" + Environment.NewLine + "b". The icon bytes
			// become base-64 text, and the two dependency lists are zipped into one dictionary. If
			// either dependency list is null or empty, the dictionary is empty. Zip stops at the
			// shorter list, so unmatched ids or names are dropped. A repeated id makes
			// ToDictionary throw ArgumentException. Links are cloned so the two objects never
			// share PackageLink instances.
			return new FlexAppPackage()
			{
				Id = p.Id,
				Uuid = p.Uuid,
				Name = p.DisplayName,
				// Convert VHDX to VHD. DPO-9251: We do not support VHDX packages.
				PackageType = p.PackageType == PackageType.Vhdx ? PackageType.Vhd : p.PackageType,
				History = (p.History == null || p.History.Count == 0) ? "" : string.Join(Environment.NewLine, p.History),
				InstallerNamesAndPaths = (p.Installers == null || p.Installers.Count == 0) ? "" : string.Join(Environment.NewLine, p.Installers),
				VhdPath = p.FilePath,
				VhdName = p.FileName,
				VhdCompression = p.Compression,
				VhdType = p.VirtualDiskType,
				VhdSizeInGb = p.SizeInGb,
				ActualSizeInBytes = p.ActualSizeInBytes,
				Image = (p.Icon == null || p.Icon.Length == 0) ? "" : System.Convert.ToBase64String(p.Icon),
				DateCreated = p.DateCreated,
				DateLastModified = p.DateModified,
				FlexDiskId = p.FlexDiskId,
				CapMetadataId = p.CapMetadataId,
				Dependencies = (p.DependencyIdList == null || p.DependencyIdList.Count == 0 || p.DependencyNameList == null || p.DependencyNameList.Count == 0) ?
					new Dictionary<string, string>() :
					p.DependencyIdList.Zip(p.DependencyNameList, (k, v) => new { k, v })
								.ToDictionary(x => x.k, x => x.v),
				Links = Clone(p.Links),
				Disabled = p.Disabled,
				UseCount = p.UseCount,
				Description = p.Description,
				VersionMajor = p.VersionMajor,
				VersionMinor = p.VersionMinor,
				VersionBuild = p.VersionBuild,
				VersionRevision = p.VersionRevision,
				PreCacheBlocks = p.PreCacheBlocks,
				PrePlayBlocks = p.PrePlayBlocks // base-64 encoded string.
			};
		}

		/// <summary>
		/// Convert from a FlexAppPackage to a PackageXml.
		/// </summary>
		/// <param name="fap">The flex app package.</param>
		/// <returns></returns>
		public static PackageXml? Convert(FlexAppPackage? fap)
		{
			// A null input gives null, matching the other overload.
			if (fap == null)
			{
				return null;
			}

			// This reverses the other Convert. The newline-joined strings are split back into
			// lists, and empty entries are removed, so blank history lines do not survive a round
			// trip. An empty Image gives a null Icon. Any other Image must be valid base-64, or
			// FromBase64String throws FormatException. The dependency keys and values come from
			// the same dictionary, so their orders match index for index. A null Dependencies
			// gives null for both lists. PackageType is copied as is here, with no Vhdx
			// conversion.
			return new PackageXml()
			{
				Id = fap.Id,
				Uuid = fap.Uuid,
				DisplayName = fap.Name,
				PackageType = fap.PackageType,
				History = string.IsNullOrEmpty(fap.History) ? new() : fap.History.Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries).ToList(),
				Installers = string.IsNullOrEmpty(fap.InstallerNamesAndPaths) ? new() : fap.InstallerNamesAndPaths.Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries).ToList(),
				FilePath = fap.VhdPath,
				FileName = fap.VhdName,
				Compression = fap.VhdCompression,
				VirtualDiskType = fap.VhdType,
				SizeInGb = fap.VhdSizeInGb,
				ActualSizeInBytes = fap.ActualSizeInBytes,
				Icon = string.IsNullOrEmpty(fap.Image) ? null : System.Convert.FromBase64String(fap.Image),
				DateCreated = fap.DateCreated,
				DateModified = fap.DateLastModified,
				FlexDiskId = fap.FlexDiskId,
				CapMetadataId = fap.CapMetadataId,
				DependencyIdList = fap.Dependencies?.Keys.ToList(),
				DependencyNameList = fap.Dependencies?.Values.ToList(),
				Links = Clone(fap.Links),
				Disabled = fap.Disabled,
				UseCount = fap.UseCount,
				Description = fap.Description,
				VersionMajor = fap.VersionMajor,
				VersionMinor = fap.VersionMinor,
				VersionBuild = fap.VersionBuild,
				VersionRevision = fap.VersionRevision,
				PreCacheBlocks = fap.PreCacheBlocks,
				PrePlayBlocks = fap.PrePlayBlocks // base-64 encoded string.
			};
		}

		/// <summary>
		/// Clone a list of links
		/// </summary>
		/// <typeparam name="T">The list type.</typeparam>
		/// <param name="list">The list to clone.</param>
		/// <returns></returns>
		static private List<T>? Clone<T>(IEnumerable<T>? list) where T : ICloneable
		{
			// A null list stays null rather than becoming empty, so callers can still tell "no
			// links given" apart from an empty list.
			if (list == null) return null;
			// Each element is copied through its own Clone, so later edits to one side's links do
			// not affect the other. A null element would throw NullReferenceException.
			return list.Select(x => (T)x.Clone()).ToList();
		}
	}
}
