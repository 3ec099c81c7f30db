/*
 * Looks up generic keys by an exact field and value. Each search is handed to a GenericKeyIO built
 * on the DBContext's current connection and transaction.
 */
using System.Collections.Generic;
using Zenmevo.Webfeel.Application.Services;
using Zenmevo.Webfeel.IO;
using Zenmevo.Webfeel.Models;

namespace Zenmevo.Webfeel.Application.Repositories
{
    public class GenericKeysRepository
    {
        private readonly DBContext dbContext;

        public GenericKeysRepository(DBContext dbContext)
        {
            this.dbContext = dbContext;
        }

        /// <summary>Las claves con ese campo y valor exactos.</summary>
        public IEnumerable<GenericKey> Search(string keyField, string keyValue) =>
            new GenericKeyIO(dbContext.Connection, dbContext.Transaction).Search(keyField, keyValue);
    }
}
