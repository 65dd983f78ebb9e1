/*
 * Maps the config table: one row per setting, with the text Key as primary key and a nullable
 * Value.
 */
using SqlSugar;

namespace PrilaNia.Models
{
    [SugarTable("config")]
    public class ConfigModel
    {
        [SugarColumn(IsPrimaryKey = true, ColumnDescription = "配置键")]
        public string Key { get; set; }
        [SugarColumn(ColumnDescription = "配置值", IsNullable = true)]
        public string Value { get; set; }
    }
}
