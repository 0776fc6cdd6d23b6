namespace fpa_model
{
	/// <summary>
	/// The package types. The upper-case names are the spellings package-create uses for the same types.
	/// </summary>
	public enum PackageType
	{
		Vhd = 0,
		Vhdx = 1,
		Cloud = 2,
		VHDV2 = 3,
		VHD = Vhd,
		VHDx = Vhdx
	}

	/// <summary>
	/// The virtual disk types.
	/// </summary>
	public enum VirtualDiskType
	{
		Dynamic = 0,
		Fixed = 1
	}

	/// <summary>
	/// The working states of a package in the database.
	/// </summary>
	public enum FlexAppPackageWorkingState
	{
		Unknown = 0
	}
}
