/*
 * Async create, read, update and delete over Azure table entities of type T, with a TableQuery
 * source for queries; writes return the storage TableResult.
 */
using System.Threading.Tasks;
using Microsoft.WindowsAzure.Storage.Table;

namespace Composite.WindowsAzure.Store.Tables
{
    public interface ITableStorageRepository<T> where T : TableEntity
    {
        Task<TableResult> InsertOrReplaceAsync(T entity);

        Task<T> GetAsync(T entity);

        Task<TableResult> ReplaceAsync(T entity);

        TableQuery<T> Source { get; }

        Task<TableResult> DeleteAsync(T entity);

        Task<TableResult> MergeAsync(T entity);
    }
}
