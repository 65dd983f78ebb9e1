/*
 * Maps the sample table: an auto-increment Id key, the sample payload in a text-typed column, and
 * its creation time string.
 */
using SqlSugar;

namespace PrilaNia.Models
{
    [SugarTable("sample")]
    public class SampleModel
    {
        [SugarColumn(IsPrimaryKey = true, IsIdentity = true)]
        public int Id { get; set; }
        [SugarColumn(IsNullable = true, ColumnDataType = "text")]
        public string Data { get; set; }
        [SugarColumn(IsNullable = true)]
        public string Created { get; set; }
    }
}
