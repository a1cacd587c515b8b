/*
 * Contract for sources that supply the update host and alias name.
 */
namespace GARMEREL.Update.InstallArgs
{
    interface IInstallArgsResolver
    {
        string GetHost();

        string GetAliasName();
    }
}
