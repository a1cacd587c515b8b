using Azure;
using Azure.Storage;
using Azure.Storage.Blobs;
using System;
using Xunit;

namespace GARMEREL.Update.Tests
{
    /// <summary>
    /// BlobHelper against Azurite, whose blob endpoint (http://127.0.0.1:PORT/devstoreaccount1) .ci/run
    /// gives in AZURITE_BLOB_ENDPOINT.
    /// </summary>
    public class BlobHelperTests
    {
        // The storage emulator's published account key.
        private const string Key = "Eby8vdM02xNOcqFlqUwJPLlmEtlCDXJ1OUzFT50uSRZ6IFsuFq2UVErCz4I6tq/K1SZFPTOtr/KBHBeksoGMGw==";

        private static string Endpoint
        {
            get
            {
                string endpoint = Environment.GetEnvironmentVariable("AZURITE_BLOB_ENDPOINT");
                Assert.False(string.IsNullOrEmpty(endpoint), "AZURITE_BLOB_ENDPOINT must name Azurite's blob endpoint");
                return endpoint;
            }
        }

        private static string CreateContainer(params string[] blobNames)
        {
            string name = "c" + Guid.NewGuid().ToString("N");
            var container = new BlobContainerClient(new Uri(Endpoint + "/" + name), new StorageSharedKeyCredential("devstoreaccount1", Key));
            container.Create();
            foreach (string blobName in blobNames)
                container.UploadBlob(blobName, BinaryData.FromString("bytes of " + blobName));
            return name;
        }

        [Fact]
        public void ListBlobs_GivesEveryName_AndGetBlob_TheBytes()
        {
            string container = CreateContainer("RM.exe", "config/RM.config");
            var helper = new BlobHelper(Endpoint, Key);

            Assert.Equal(new[] { "RM.exe", "config/RM.config" }, helper.ListBlobs(container));
            Assert.Equal(BinaryData.FromString("bytes of config/RM.config").ToArray(), helper.GetBlob(container, "config/RM.config"));
        }

        [Fact]
        public void GetBlob_MissingBlob_Throws()
        {
            string container = CreateContainer();

            Assert.Throws<RequestFailedException>(() => new BlobHelper(Endpoint, Key).GetBlob(container, "missing.txt"));
        }
    }
}
