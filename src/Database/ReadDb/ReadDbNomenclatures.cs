/*
 * Stores the DatabaseService passed to the constructor in a read-only field for this class to use.
 */
using Fennorio.Data;

namespace MaintenanceApp.Database.ReadDb
{
    public class ReadDbNomenclatures
    {
        private readonly DatabaseService _db;

        public ReadDbNomenclatures(DatabaseService db)
        {
            _db = db;
        }
    }
}
