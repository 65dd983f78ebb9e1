// Stand-in for SqlSugar (not served by NuGet here): the mapping attributes and connection settings PrilaNia uses.
using System;

namespace SqlSugar
{
    /// <summary>Maps a model class to a table name.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class SugarTable : Attribute
    {
        public SugarTable(string tableName)
        {
            TableName = tableName;
        }
        public string TableName { get; }
    }

    /// <summary>Describes how a property is stored as a column.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class SugarColumn : Attribute
    {
        public bool IsPrimaryKey { get; set; }
        public bool IsIdentity { get; set; }
        public bool IsNullable { get; set; }
        public string ColumnDescription { get; set; }
        public string ColumnDataType { get; set; }
    }

    public enum DbType
    {
        Sqlite
    }

    public enum InitKeyType
    {
        Attribute
    }

    public class ConnectionConfig
    {
        public string ConnectionString { get; set; }
        public DbType DbType { get; set; }
        public bool IsAutoCloseConnection { get; set; }
        public InitKeyType InitKeyType { get; set; }
    }
}
