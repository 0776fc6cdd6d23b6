namespace fpa_model
{
	using System;
	using System.Xml.Serialization;

	/// <summary>
	/// Represents a shortcut link of a package.
	/// </summary>
	[XmlType("Link")]
	public class PackageLink : ICloneable
	{
		/// <summary>
		/// Gets or sets the location.
		/// </summary>
		/// <value>
		/// The location.
		/// </value>
		public string? Location { get; set; }

		/// <summary>
		/// Gets or sets the index of the icon.
		/// </summary>
		/// <value>
		/// The index of the icon.
		/// </value>
		public int IconIndex { get; set; }

		/// <summary>
		/// Gets or sets the icon location.
		/// </summary>
		/// <value>
		/// The icon location.
		/// </value>
		public string? IconLocation { get; set; }

		/// <summary>
		/// Gets or sets the arguments.
		/// </summary>
		/// <value>
		/// The arguments.
		/// </value>
		public string? Arguments { get; set; }

		/// <summary>
		/// Gets or sets the description.
		/// </summary>
		/// <value>
		/// The description.
		/// </value>
		public string? Description { get; set; }

		/// <summary>
		/// Gets or sets the hotkey.
		/// </summary>
		/// <value>
		/// The hotkey.
		/// </value>
		public int Hotkey { get; set; }

		/// <summary>
		/// Gets or sets the target.
		/// </summary>
		/// <value>
		/// The target.
		/// </value>
		public string? Target { get; set; }

		/// <summary>
		/// Gets or sets the show command.
		/// </summary>
		/// <value>
		/// The show command.
		/// </value>
		public int ShowCommand { get; set; }

		/// <summary>
		/// Gets or sets the working directory.
		/// </summary>
		/// <value>
		/// The working directory.
		/// </value>
		public string? WorkingDirectory { get; set; }

		/// <summary>
		/// When implemented by a class, creates a new object that is a copy of the current instance.
		/// </summary>
		/// <returns>
		/// A new object that is a copy of this instance.
		/// </returns>
		public virtual object Clone()
		{
			// This is a member-by-member copy. Every field is a string or an int, so nothing
			// mutable is shared with the original. A new property must be added here too, or
			// clones will silently drop it.
			return new PackageLink()
			{
				Location = this.Location,
				IconIndex = this.IconIndex,
				IconLocation = this.IconLocation,
				Arguments = this.Arguments,
				Description = this.Description,
				Hotkey = this.Hotkey,
				Target = this.Target,
				ShowCommand = this.ShowCommand,
				WorkingDirectory = this.WorkingDirectory,
			};
		}
	}
}
