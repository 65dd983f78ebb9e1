/*
 * Maps the log table: an auto-increment integer Id as primary key, plus nullable message text and
 * creation time strings.
 */
using SqlSugar;

namespace PrilaNia.Models
{
    [SugarTable("log")]
    public class LogModel
    {
        [SugarColumn(IsPrimaryKey = true, IsIdentity = true)]
        public int Id { get; set; }
        [SugarColumn(IsNullable = true)]
        public string Text { get; set; }
        [SugarColumn(IsNullable = true)]
        public string Created { get; set; }
    }
}
