/*
 * Marks a class with a TableType, which the constructor sets and reflection can read back.
 */
using System;

namespace CysaLiaLib.Db
{
    [AttributeUsage(AttributeTargets.Class)]
    public class DbUpdateAttribute : Attribute
    {
        public TableType Type { get; private set; }
        public DbUpdateAttribute(TableType type)
        {
            Type = type;
        }
    }
}
