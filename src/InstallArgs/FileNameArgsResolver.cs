/*
 * Finds the update host and alias from the running program's file name. The name is split on
 * spaces, and each token is turned from a file-name-safe form back into a URL. Every token is then
 * probed in parallel against the alias service, and a token that answers supplies both the host
 * and the alias. The result is kept in two fields shared by both getters, and either getter can
 * start the parse.
 */
using System.Linq;
using System.Net.Http;
using GARMEREL.Update.Apis;
using System;
using System.IO;
using System.Reflection;

namespace GARMEREL.Update.InstallArgs
{
    class FileNameArgsResolver : IInstallArgsResolver
    {
        private readonly string _fileName;
        private string _hostValue;
        private string _aliasValue;

        public FileNameArgsResolver()
        {
            _fileName = Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().Location);
        }

        public string GetHost()
        {
            ParseFileName();

            if (string.IsNullOrWhiteSpace(_hostValue))
            {
                UpdateLogger.WriteTrace($"Não foi possivel identificar o host pelo nome do arquivo {_fileName}");
            }

            return _hostValue;
        }

        public string GetAliasName()
        {
            ParseFileName();

            if (string.IsNullOrWhiteSpace(_aliasValue))
            {
                UpdateLogger.WriteTrace($"Não foi possivel identificar o alias pelo nome do arquivo {_fileName}");
            }

            return _aliasValue;
        }

        private void ParseFileName()
        {
            // Only a found host stops a reparse, so while no token has answered, every call probes
            // the network again.
            if (!string.IsNullOrEmpty(_hostValue))
            {
                return;
            }

            _fileName.Split(' ')
                .Select(DecodeHostString)
                .AsParallel()
                .ForAll(host =>
                {
                    if (TryParseHostAndAlias(host, out string parsedHost, out string parsedAlias))
                    {
                        // The lock keeps the host and alias from the same token together; if
                        // several tokens answer, the last one to finish sets both.
                        lock (this)
                        {
                            _hostValue = parsedHost;
                            _aliasValue = parsedAlias;
                        }
                    }
                });
        }

        private static string DecodeHostString(string input)
        {
            if (string.IsNullOrWhiteSpace(input))
            {
                return input;
            }

            return input
                .Replace("http-", "http://")
                .Replace("https-", "https://")
                .Replace("..", ":")
                .Replace("-slash-", "/");
        }

        /// <summary>
        /// Tries the token's own scheme, or else https first, then http, with a five second timeout per request. Any failure,
        /// including a bad response body, moves on to the next scheme.
        /// </summary>
        private static bool TryParseHostAndAlias(string input, out string host, out string alias)
        {
            using (var client = new HttpClient())
            {
                client.Timeout = TimeSpan.FromSeconds(5);

                var hosts = input.Contains("://") ? new string[] { input } : new string[] { $"https://{input}", $"http://{input}" };

                foreach (var item in hosts)
                {
                    if (Uri.TryCreate(item, UriKind.Absolute, out var uri))
                    {
                        try
                        {
                            alias = client.GetAliasName(uri);
                            host = item;
                            return true;
                        }
                        catch
                        {
                            UpdateLogger.WriteTrace($"{item} foi identificado como o endereço do host, porem a comunicação falhou");
                        }
                    }
                }
            }

            host = null;
            alias = null;

            return false;
        }
    }
}
