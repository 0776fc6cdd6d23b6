namespace agent_service {
    public enum Command {
        Run,
        Install,
        Uninstall,
        Update,
        Reset,
        Start,
        Stop,
        Help
    }

    /// <summary>
    /// No command takes a second word.
    /// </summary>
    public enum Subcommand {
    }
}
