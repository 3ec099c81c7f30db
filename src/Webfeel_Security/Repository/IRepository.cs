/*
 * A generic data-access contract for reference types; ids are typed as object, so each
 * implementation decides which key types it accepts.
 */
using System.Collections.Generic;
using System.Web;

namespace Security.Repository
{
    public interface IRepository<T> where T : class
    {
        IEnumerable<T> GetAll();       
        T GetById(object id);      
        T Insert(T obj);
        void Delete(object id);
        T Update(T obj);
        void Save();
    }
}
