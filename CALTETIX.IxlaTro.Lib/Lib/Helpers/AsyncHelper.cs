using System;
using System.Threading.Tasks;

namespace CALTETIX.IxlaTro.Lib.Helpers
{
    /// <summary>
    /// 非同期処理を同期的に実行する
    /// </summary>
    public static class AsyncHelper
    {
        public static void RunSync(Func<Task> func)
        {
            Task.Run(func).GetAwaiter().GetResult();
        }

        public static T RunSync<T>(Func<Task<T>> func)
        {
            return Task.Run(func).GetAwaiter().GetResult();
        }
    }
}
