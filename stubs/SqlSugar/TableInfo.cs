// Stand-in for SqlSugar: reads a model's table and columns from its attributes.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace SqlSugar
{
    internal class ColumnInfo
    {
        public PropertyInfo Property;
        public SugarColumn Attribute;
        public string Name => Property.Name;
        public bool IsPrimaryKey => Attribute?.IsPrimaryKey == true;
        public bool IsIdentity => Attribute?.IsIdentity == true;

        /// <summary>Identity columns aside, the models' columns are strings or name their type.</summary>
        public string SqlType() => string.IsNullOrEmpty(Attribute?.ColumnDataType) ? "TEXT" : Attribute.ColumnDataType;
    }

    internal class TableInfo
    {
        static readonly Dictionary<Type, TableInfo> sCache = new Dictionary<Type, TableInfo>();

        public string Name;
        public List<ColumnInfo> Columns;
        public ColumnInfo PrimaryKey => Columns.FirstOrDefault(c => c.IsPrimaryKey);

        public static TableInfo Of(Type type)
        {
            lock (sCache)
            {
                if (!sCache.TryGetValue(type, out TableInfo info))
                {
                    info = new TableInfo
                    {
                        Name = type.GetCustomAttribute<SugarTable>()?.TableName ?? type.Name,
                        Columns = type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                            .Where(p => p.CanRead && p.CanWrite)
                            .Select(p => new ColumnInfo { Property = p, Attribute = p.GetCustomAttribute<SugarColumn>() })
                            .ToList()
                    };
                    sCache[type] = info;
                }
                return info;
            }
        }

        public string CreateSql()
        {
            var defs = Columns.Select(c =>
            {
                if (c.IsIdentity) return Quote(c.Name) + " INTEGER PRIMARY KEY AUTOINCREMENT";
                // In this stub a column without ColumnDataType is TEXT whatever its property's
                // type, whereas SqlSugar derives the column type from the property's type.
                string def = Quote(c.Name) + " " + c.SqlType();
                if (c.IsPrimaryKey) def += " PRIMARY KEY";
                if (c.IsPrimaryKey || c.Attribute?.IsNullable != true) def += " NOT NULL";
                return def;
            });
            return "CREATE TABLE IF NOT EXISTS " + Quote(Name) + " (" + string.Join(", ", defs) + ")";
        }

        public static string Quote(string name) => "\"" + name.Replace("\"", "\"\"") + "\"";
    }
}
