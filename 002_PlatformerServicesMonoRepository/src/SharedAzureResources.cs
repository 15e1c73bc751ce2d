/*
 * Holds, as a lazily created singleton, the Cosmos client that the repositories use to reach their
 * containers. The client is built on first access from a fixed endpoint and an account key. That
 * key is fetched over HTTP and decrypted on its first read, then cached in a field.
 */
using System;
using System.Net.Http;
using SolviVan.Encryption;
using Microsoft.Azure.Cosmos;

namespace PlatformerServicesMono.Repository
{
    internal class SharedAzureResources
    {
        private static readonly Lazy<SharedAzureResources> lazy =
            new Lazy<SharedAzureResources>(() => new SharedAzureResources());
        protected static readonly string EndpointUri = "https://cosmos-account.example:443/";
        private string _key;
        private CosmosClient _cosmosClient;

        public static SharedAzureResources Instance => lazy.Value;

        public string Key
        {
            get
            {
                if (string.IsNullOrEmpty(_key))
                {
                    var client = new HttpClient();
                    var keyTask = client.GetStringAsync(
                        "https://keyservice.example/api/LanrevoKeyVault?code=<FUNCTION_KEY>");
                    // Reading Result blocks the getter until the HTTP request finishes; the
                    // fetched text is then decrypted with fixed parameters before it is cached.
                    _key = AESEncryption.Decrypt(keyTask.Result,
                                                "<PASSPHRASE>",
                                                "<SALT>",
                                                        "SHA1",
                                             3,
                                                "<INIT_VECTOR>",
                                                        256);
                }

                return _key;
            }
        }

        public CosmosClient CosmosClient
        {
            get
            {
                // The key is read only when the client is first created.
                if (_cosmosClient == null)
                {
                    _cosmosClient = new CosmosClient(EndpointUri, Key);
                }

                return _cosmosClient;
            }
        }
    }
}
