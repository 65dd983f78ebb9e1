/*
 * Stores collected sample payloads with a local timestamp and reads them back by time range, both
 * sides using the same timestamp text format.
 */
using PrilaNia.Models;
using System;
using System.Collections.Generic;

namespace PrilaNia
{
    /// <summary>
    /// 采集数据
    /// </summary>
    public class SampleData : DataBase
    {
        /// <summary>
        /// 增加
        /// </summary>
        /// <param name="data"></param>
        public static void ToAdd(string data)
        {
            GetDb().Insertable(new SampleModel
            {
                Data = data,
                Created = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
            }).ExecuteCommand();
        }

        /// <summary>
        /// 获取
        /// </summary>
        /// <param name="start"></param>
        /// <param name="end"></param>
        /// <returns></returns>
        public static List<SampleModel> GetList(DateTime start, DateTime end)
        {
            string startText = start.ToString("yyyy-MM-dd HH:mm:ss");
            string endText = end.ToString("yyyy-MM-dd HH:mm:ss");
            // Compares the Created strings in SQL; because the format is fixed-width and
            // zero-padded, text order equals time order. start is inclusive and end exclusive, so
            // midnight of one day to midnight of the next returns that whole day once.
            return GetDb().Queryable<SampleModel>().Where("Created>=@start and Created<@end", new { start = startText, end = endText }).ToList();
        }
    }
}
