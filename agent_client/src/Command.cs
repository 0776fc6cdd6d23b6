namespace agent_client
{
    /// <summary>
    /// The first command word, e.g. "Create" in "Create Package".
    /// </summary>
    internal enum Command
    {
        Help,
        Create,
        Get
    }

    /// <summary>
    /// The second command word, e.g. "Package" in "Create Package".
    /// </summary>
    internal enum Subcommand
    {
        Package,
        ArgFile,
        Job,
        Status
    }
}
