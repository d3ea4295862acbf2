/*
 * Stores the DatabaseService passed to the constructor in a read-only field for this class to use.
 */
using Fennorio.Data;

namespace MaintenanceApp.Database.WriteDb
{
    public class WriteDbNomenclatures
    {
        private readonly DatabaseService _db;

        public WriteDbNomenclatures(DatabaseService db)
        {
            _db = db;
        }
    }
}
