namespace package_create
{
    /// <summary>
    /// The command word, e.g. "Package".
    /// </summary>
    public enum Command
    {
        Help,
        Package,
        ArgFile,
        Test
    }
}
