using System;

namespace BravaLia.Pub
{
    /// <summary>
    /// 数据库异常：后台任务遇到时不再继续
    /// </summary>
    public class MyDbException : Exception
    {
    }
}
