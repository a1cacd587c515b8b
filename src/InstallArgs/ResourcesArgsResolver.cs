/*
 * Returns the host and alias as stored in the project resources. Blank values let the composite
 * fall back to the next resolver.
 */
namespace GARMEREL.Update.InstallArgs
{
    class ResourcesArgsResolver : IInstallArgsResolver
    {
        public string GetHost()
        {
            return Properties.Resources.InstallHost;
        }

        public string GetAliasName()
        {
            return Properties.Resources.AliasName;
        }
    }
}
