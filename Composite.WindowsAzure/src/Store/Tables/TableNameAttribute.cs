using System;

namespace Composite.WindowsAzure.Store.Tables
{
    /// <summary>
    /// Names the table that holds an entity class.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class TableNameAttribute : Attribute
    {
        public TableNameAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }
}
