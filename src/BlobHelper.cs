using Azure.Storage;
using Azure.Storage.Blobs;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GARMEREL.Update
{
    /// <summary>
    /// Acesso ao Azure Blob storage de onde são baixados os arquivos da instalação.
    /// </summary>
    internal class BlobHelper
    {
        private static readonly Lazy<BlobHelper> _instance = new Lazy<BlobHelper>(CreateInstance);

        private readonly BlobServiceClient _client;

        /// <summary>
        /// Instância configurada pelos recursos InstallStorage, InstallStorageKey e InstallStorageContainer; null quando algum deles não foi informado.
        /// </summary>
        public static BlobHelper Instance => _instance.Value;

        /// <param name="storage">Endereço do serviço de blobs da conta (https://CONTA.blob.core.windows.net ou http://127.0.0.1:PORTA/CONTA)</param>
        /// <param name="key">Chave compartilhada da conta</param>
        public BlobHelper(string storage, string key)
        {
            var uri = new Uri(storage);
            var accountName = new BlobUriBuilder(uri).AccountName;
            _client = new BlobServiceClient(uri, new StorageSharedKeyCredential(accountName, key));
        }

        public List<string> ListBlobs(string container)
        {
            return _client.GetBlobContainerClient(container).GetBlobs().Select(blob => blob.Name).ToList();
        }

        public byte[] GetBlob(string container, string name)
        {
            return _client.GetBlobContainerClient(container).GetBlobClient(name).DownloadContent().Value.Content.ToArray();
        }

        private static BlobHelper CreateInstance()
        {
            if (string.IsNullOrEmpty(Properties.Resources.InstallStorage) ||
                string.IsNullOrEmpty(Properties.Resources.InstallStorageKey) ||
                string.IsNullOrEmpty(Properties.Resources.InstallStorageContainer))
            {
                return null;
            }

            return new BlobHelper(Properties.Resources.InstallStorage, Properties.Resources.InstallStorageKey);
        }
    }
}
