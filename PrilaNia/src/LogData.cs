/*
 * Appends one log row holding the given text and the local time as "yyyy-MM-dd HH:mm:ss" text;
 * Upgrade records its progress and failures through it.
 */
using PrilaNia.Models;
using System;

namespace PrilaNia
{
    /// <summary>
    /// 日志
    /// </summary>
    public class LogData : DataBase
    {
        /// <summary>
        /// 增加
        /// </summary>
        /// <param name="text"></param>
        public static void ToAdd(string text)
        {
            GetDb().Insertable(new LogModel
            {
                Text = text,
                Created = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
            }).ExecuteCommand();
        }
    }
}
