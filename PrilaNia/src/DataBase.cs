using SqlSugar;

namespace PrilaNia
{
    /// <summary>
    /// 业务父类
    /// </summary>
    public class DataBase
    {
        /// <summary>
        /// 获取实例
        /// </summary>
        /// <returns></returns>
        protected static SqlSugarClient GetDb()
        {
            // Returns a new client on every call, so operations share no connection or
            // transaction.
            return DataManager.GetDb();
        }
    }
}
