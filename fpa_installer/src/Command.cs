/*
 * The installer's commands, and the two subcommands Agent and Primary.
 */
namespace fpa_installer {
    enum Command {
        Help,
        Eula,
        Extract,
        Install,
        Uninstall
    }

    enum Subcommand {
        Agent,
        Primary
    }
}
