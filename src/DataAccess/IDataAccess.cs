/*
 * Contract for basic data operations on one entity type, keyed by a long id, with name-to-value
 * filters for listing and named properties for partial updates.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace DIYPointBankREST.DataAccess
{
    public interface IDataAccess<T> where T : class
    {
        void Delete(long id);
        T Get(long id);
        T Insert(T newItem);
        Collection<T> List(Dictionary<string, object> filters);
        void Update(T updatedItem, string[] modifiedPropertyNames);
    }
}
