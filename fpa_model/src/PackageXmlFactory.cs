namespace fpa_model
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.IO;
	using lw.log;
	using garretec.cloud.io;
	using System.Security.Principal;

	/// <summary>
	/// Factory class that can create a new PackageXml.
	/// </summary>
	public static class PackageXmlFactory
	{
		/// <summary>
		/// Create a new package.
		/// </summary>
		/// <param name="name">The name.</param>
		/// <param name="stagingVhdFile">The staging VHD file.</param>
		/// <param name="finalVhdFile">The final VHD file.</param>
		/// <param name="installer">The installer.</param>
		/// <param name="installerArgs">The installer arguments.</param>
		/// <param name="initiatingUsername">The initiating username.</param>
		/// <param name="pathUsername">The path username.</param>
		/// <param name="installerUsername">The installer username.</param>
		/// <param name="sizeGb">The size gb.</param>
		/// <param name="fixedType">if set to <c>true</c> disk is fixed vhd type.</param>
		/// <param name="icoBytes">The ico bytes.</param>
		/// <param name="packageVersion">The package version.</param>
		/// <param name="links">The links.</param>
		/// <param name="prePlayBlocks">The preplay blocks.</param>
		/// <returns></returns>
		/// <exception cref="System.ArgumentException">Thrown when the staging vhd file does not exist.</exception>
		public static PackageXml New(string name,
			string stagingVhdFile,
			string finalVhdFile,
			string installer,
			string installerArgs,
			string? initiatingUsername,
			string? pathUsername,
			string? installerUsername,
			int sizeGb,
			bool fixedType,
			byte[]? icoBytes,
			string? packageVersion,
			List<PackageLink>? links,
			string? prePlayBlocks)
		{
			Log.Info("fp_model.PackageXmlFactory.New");
			Log.Debug($"   name               : {name}");
			Log.Debug($"   stagingVhdFile     : {stagingVhdFile}");
			Log.Debug($"   finalVhdFile       : {finalVhdFile}");
			Log.Debug($"   installer          : {installer}");
			Log.Debug($"   installerArgs      : {installerArgs}");
			Log.Debug($"   initiatingUsername : {initiatingUsername}");
			Log.Debug($"   pathUsername       : {pathUsername}");
			Log.Debug($"   installerUsername  : {installerUsername}");
			Log.Debug($"   sizeGb             : {sizeGb}");
			Log.Debug($"   fixedType          : {fixedType}");
			Log.Debug($"   packageVersion     : {packageVersion}");
			Log.Debug($"   links              :");
			if (links?.Count == 0)
			{
				Log.Debug($"      <none>");
			}
			links?.ForEach(x => Log.Debug($"      {x?.Location}"));
			// Long block strings are cut to 300 characters plus "..." so the debug log stays
			// bounded.
			Log.Debug($"   prePlayBlocks      : {(prePlayBlocks == null ? null : prePlayBlocks.Length <= 300 ? prePlayBlocks : prePlayBlocks?.Substring(0, 300) + "...")}");

			if (!File.Exists(stagingVhdFile))
			{
				throw new ArgumentException($"vhdFile: '{stagingVhdFile}' does not exist");
			}

			string? installerFileName = Path.GetFileName(installer);
			string history = BuildHistoryEntry(created: true, initiatingUsername, pathUsername, installerUsername);
			long actualSizeInBytes = new FileInfo(stagingVhdFile).Length;
			VirtualDiskType vhdType = fixedType ? VirtualDiskType.Fixed : VirtualDiskType.Dynamic;
			// A cloud destination makes the type Cloud. Every other destination gets Vhd, so this
			// factory never produces Vhdx.
			PackageType packageType = CPath.IsCloud(finalVhdFile) ? PackageType.Cloud : PackageType.Vhd;
			ParseVersion(packageVersion, out int versionMajor, out int versionMinor, out int versionBuild, out int versionRevision);

			// Dates are stored in UTC. Created and modified start out equal.
			DateTime now = DateTime.Now.ToUniversalTime();
			// FilePath and FileName point to the staging file, not to finalVhdFile, which only
			// decides the package type. Id is left null for the caller to assign.
			return new PackageXml()
			{
				Uuid = Guid.NewGuid(),
				DisplayName = name,
				PackageType = packageType,
				History = new List<string> { history },
				Installers = new List<string> { installerFileName + " " + installerArgs },
				FilePath = Path.GetDirectoryName(stagingVhdFile) ?? "",
				FileName = Path.GetFileName(stagingVhdFile),
				Compression = false,
				VirtualDiskType = vhdType,
				SizeInGb = sizeGb,
				ActualSizeInBytes = actualSizeInBytes,
				Icon = icoBytes,
				DateCreated = now,
				DateModified = now,
				FlexDiskId = null,
				CapMetadataId = null,
				DependencyIdList = null,
				DependencyNameList = null,
				Links = links,
				Disabled = false,
				Description = null,
				VersionMajor = versionMajor,
				VersionMinor = versionMinor,
				VersionBuild = versionBuild,
				VersionRevision = versionRevision,
				PrePlayBlocks = prePlayBlocks
			};
		}

		/// <summary>
		/// Update an existing package.
		/// </summary>
		/// <param name="packageXml">The package XML.</param>
		/// <param name="vhdFile">The VHD file.</param>
		/// <param name="installer">The installer.</param>
		/// <param name="installerArgs">The installer args.</param>
		/// <param name="initiatingUsername">The initiating username.</param>
		/// <param name="pathUsername">The path username.</param>
		/// <param name="installerUsername">The installer username.</param>
		/// <param name="version">The version.</param>
		/// <param name="icoBytes">The ico bytes.</param>
		/// <param name="links">The links.</param>
		/// <param name="prePlayBlocks">The preplay blocks.</param>
		/// <exception cref="System.ArgumentException">Thrown when the vhd file does not exist.</exception>
		public static void Update(PackageXml packageXml,
			string vhdFile,
			string installer,
			string installerArgs,
			string initiatingUsername,
			string pathUsername,
			string installerUsername,
			string version,
			byte[] icoBytes,
			List<PackageLink>? links,
			string? prePlayBlocks)
		{
			Log.MethodParams(packageXml.Id, vhdFile, installer, installerArgs, initiatingUsername, pathUsername, installerUsername, version);

			Log.Debug($"   links           :");
			if (links?.Count == 0)
			{
				Log.Debug($"      <none>");
			}
			links?.ForEach(x => Log.Debug($"      {x?.Location}"));
			Log.Debug($"   prePlayBlocks      : {(prePlayBlocks == null ? null : prePlayBlocks.Length <= 300 ? prePlayBlocks : prePlayBlocks?.Substring(0, 300) + "...")}");

			if (!File.Exists(vhdFile))
			{
				throw new ArgumentException($"vhdFile: '{vhdFile}' does not exist");
			}

			string? installerFileName = Path.GetFileName(installer);
			string history = BuildHistoryEntry(created: false, initiatingUsername, pathUsername, installerUsername);
			long actualSizeInBytes = new FileInfo(vhdFile).Length;

			// History and Installers are appended only if already non-null. A package loaded
			// without them gains no entry here.
			packageXml.History?.Add(history);
			packageXml.Installers?.Add(installerFileName + " " + installerArgs);
			// Icon, links and preplay blocks are replaced outright even when null, so passing null
			// clears the old value.
			packageXml.Icon = icoBytes;
			packageXml.Links = links;
			packageXml.ActualSizeInBytes = actualSizeInBytes;
			packageXml.DateModified = DateTime.Now.ToUniversalTime();
			packageXml.PrePlayBlocks = prePlayBlocks;

			if (!string.IsNullOrEmpty(version))
			{
				ParseVersion(version, out int versionMajor, out int versionMinor, out int versionBuild, out int versionRevision);
				packageXml.VersionMajor = versionMajor;
				packageXml.VersionMinor = versionMinor;
				packageXml.VersionBuild = versionBuild;
				packageXml.VersionRevision = versionRevision;
			}
		}

		/// <summary>
		/// Builds a history entry.
		/// </summary>
		/// <param name="created">if set to <c>true</c> [created].</param>
		/// <param name="initiatingUsername">The initiating username.</param>
		/// <param name="pathUsername">The path username.</param>
		/// <param name="installerUsername">The installer username.</param>
		/// <returns></returns>
		internal static string BuildHistoryEntry(bool created, string? initiatingUsername, string? pathUsername, string? installerUsername)
		{
			string createdOrUpdated = (created) ? "created" : "updated";
			// The first non-null name wins: initiating user, then path user, then installer user,
			// then the current Windows account. An empty string is not null, so it still wins.
			string username = initiatingUsername ?? pathUsername ?? installerUsername ?? WindowsIdentity.GetCurrent().Name;
			string? version = typeof(PackageXml).Assembly.GetName().Version?.ToString();
			// The timestamp uses local time, while DateModified is stored in UTC. The with: part
			// is this assembly's version.
			return $"Package {createdOrUpdated} on:{DateTime.Now:MM/dd/yyyy HH:mm} by:{username} with:{version}";
		}

		/// <summary>
		/// Parses version string.
		/// </summary>
		/// <param name="version">E.g. "1.0.2.1" or "1.0.2" or "1.0" or "1"</param>
		/// <param name="major">The version major.</param>
		/// <param name="minor">The version minor.</param>
		/// <param name="build">The version build.</param>
		/// <param name="revision">The version revision.</param>
		public static void ParseVersion(string? version, out int major, out int minor, out int build, out int revision)
		{
			major = minor = build = revision = 0;

			if (string.IsNullOrEmpty(version))
			{
				return;
			}

			// Empty segments are removed before counting, so "1..2" parses as two parts, major 1
			// and minor 2.
			string[] parsed = version.Split(new char[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
			if (parsed.Length == 0)
			{
				return;
			}

			if (parsed.Length == 1)
			{
				if (!int.TryParse(parsed[0], out major))
				{
					major = 0;
					return;
				}
			}
			else if (parsed.Length == 2)
			{
				if (!int.TryParse(parsed[0], out major)) { major = 0; }
				if (!int.TryParse(parsed[1], out minor)) { minor = 0; return; }
			}
			else if (parsed.Length == 3)
			{
				if (!int.TryParse(parsed[0], out major)) { major = 0; }
				if (!int.TryParse(parsed[1], out minor)) { minor = 0; }
				if (!int.TryParse(parsed[2], out build)) { build = 0; return; }
			}
			else if (parsed.Length >= 4)
			{
				if (!int.TryParse(parsed[0], out major)) { major = 0; }
				if (!int.TryParse(parsed[1], out minor)) { minor = 0; }
				if (!int.TryParse(parsed[2], out build)) { build = 0; }
				if (!int.TryParse(parsed[3], out revision)) { revision = 0; }
			}
		}
	}
}
