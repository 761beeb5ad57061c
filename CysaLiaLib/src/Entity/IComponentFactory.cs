/*
 * Internal factory contract producing a database helper and an IBIMSession.
 */
using CysaLiaLib.Db;
using CysaLiaLib.Connection.BIM;

namespace CysaLiaLib.Entity
{
    internal interface IComponentFactory
    {
        BIMDatabaseHelper CreateDBHelper();
        IBIMSession CreateSession();
    }
}
