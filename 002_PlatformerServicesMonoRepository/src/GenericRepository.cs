using System;
using System.Threading.Tasks;
using Microsoft.Azure.Cosmos;

namespace PlatformerServicesMono.Repository
{
    /// <summary>
    /// Base class that binds a repository to one container of the "lanrevo" database, chosen through
    /// the constructor argument.
    /// </summary>
    public class GenericRepository<T>
    {
        protected Container _container;

        protected const string DatabaseId = "lanrevo";

        public GenericRepository(string containerId)
        {
            _container = SharedAzureResources.Instance.CosmosClient.GetContainer(DatabaseId, containerId);
        }

        /// <summary>
        /// Returns the stored document. On any failure the exception is passed on to the caller.
        /// </summary>
        public async Task<T> CreateRecord(T item)
        {
            var dataPoint = await _container.CreateItemAsync(item);
            return dataPoint.Resource;
        }
    }
}
