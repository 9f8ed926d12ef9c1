/*
 * Gives typed access to one Azure Table Storage table for entity type T. The table name comes from
 * T, and the table is created if it does not exist. Every operation runs a single TableOperation
 * against that table. All of them return the raw TableResult except GetAsync, which returns the
 * entity itself.
 */
using System;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.WindowsAzure.Storage.Table;

namespace Composite.WindowsAzure.Store.Tables
{
    public class TableStorageRepository<T> : ITableStorageRepository<T> where T : TableEntity, new()
    {
        private readonly CloudTable _table;

        public TableStorageRepository(IStorageContext context)
        {
            var storageAccount = context.GetStorageAccount();
            CloudTableClient tableClient = storageAccount.CreateCloudTableClient();
            
            _table = tableClient.GetTableReference(GetTableName());

            // The existence check and the creation are blocking calls, made once per repository
            // instance.
            if (!_table.Exists())
            {
                _table.Create();
            }
        }

        public TableQuery<T> Source
        {
            // Returns a new query on each access, and nothing runs until the query is enumerated.
            get { return _table.CreateQuery<T>(); }
        }

        private static string GetTableName()
        {
            var customName = typeof(T).GetCustomAttribute<TableNameAttribute>();
            if (customName != null)
                return customName.Name;

            var className = typeof(T).Name;
            const string clsName = "Entity";
            // The suffix is removed case-insensitively, so "PageEntity" becomes "Page". A
            // TableNameAttribute, which is checked first, overrides this rule.
            if (className.EndsWith(clsName, StringComparison.InvariantCultureIgnoreCase))
                return className.Substring(0, className.Length - clsName.Length);
            
            return className;
        }
        
        public async Task<T> GetAsync(T entity)
        {
            // Only the entity's PartitionKey and RowKey are used. When no row matches, Result is
            // null, and so is the returned value.
            var operation = TableOperation.Retrieve<T>(entity.PartitionKey, entity.RowKey);
            return (T)(await _table.ExecuteAsync(operation)).Result;            
        }

        public async Task<TableResult> InsertOrReplaceAsync(T entity)
        {
            var createOperation = TableOperation.InsertOrReplace(entity);
            return await _table.ExecuteAsync(createOperation);
        }

        /// <summary>
        /// Replace, Delete and Merge check the entity's ETag for concurrency. The ETag must come
        /// from an earlier read or be "*".
        /// </summary>
        public async Task<TableResult> ReplaceAsync(T entity)
        {
            var operation = TableOperation.Replace(entity);
            return await _table.ExecuteAsync(operation);
        }

        public async Task<TableResult> DeleteAsync(T entity)
        {
            var operation = TableOperation.Delete(entity);
            return await _table.ExecuteAsync(operation);
        }

        public async Task<TableResult> MergeAsync(T entity)
        {
            var operation = TableOperation.Merge(entity);
            return await _table.ExecuteAsync(operation);
        }
    }
}
