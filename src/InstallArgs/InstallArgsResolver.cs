/*
 * Combines several resolvers and returns, for each value, the first non-blank answer in list
 * order. The shared default asks the embedded resources first and falls back to the file name.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GARMEREL.Update.InstallArgs
{
    class InstallArgsResolver : IInstallArgsResolver
    {
        public static IInstallArgsResolver Default => _default.Value;

        private readonly IEnumerable<IInstallArgsResolver> _resolvers;

        public InstallArgsResolver(IEnumerable<IInstallArgsResolver> resolvers)
        {
            _resolvers = resolvers ?? throw new ArgumentNullException(nameof(resolvers));
        }

        public string GetHost()
        {
            // Select is lazy, so resolvers after the first non-blank answer are never called. Host
            // and alias are looked up separately, so they may come from different resolvers, or be
            // null when all answers are blank.
            return _resolvers
                .Select(resolver => resolver.GetHost())
                .FirstOrDefault(response => !string.IsNullOrWhiteSpace(response));
        }

        public string GetAliasName()
        {
            return _resolvers
                .Select(resolver => resolver.GetAliasName())
                .FirstOrDefault(response => !string.IsNullOrWhiteSpace(response));
        }

        private static IInstallArgsResolver CreateDefault()
        {
            IInstallArgsResolver[] resolvers = new IInstallArgsResolver[]
            {
                new ResourcesArgsResolver(),
                new FileNameArgsResolver()
            };

            return new InstallArgsResolver(resolvers);
        }

        private static readonly Lazy<IInstallArgsResolver> _default = new Lazy<IInstallArgsResolver>(CreateDefault);
    }
}
