using log4net;

namespace ObnoTo.SocketLib.Utils
{
    /// <summary>
    /// 日志封装类，通过log4net输出；log4net由使用本库的程序配置。
    /// </summary>
    public class LogUtil
    {
        /// <summary>
        /// 唯一实例。
        /// </summary>
        public static readonly LogUtil Instance = new LogUtil();

        /// <summary>
        /// log4net日志对象。
        /// </summary>
        private readonly ILog Log = LogManager.GetLogger(typeof(LogUtil));

        /// <summary>
        /// 输出一条信息日志。
        /// </summary>
        /// <param name="message">日志内容。</param>
        public void Info(string message)
        {
            Log.Info(message);
        }

        /// <summary>
        /// 输出一条错误日志。
        /// </summary>
        /// <param name="message">日志内容。</param>
        public void Error(string message)
        {
            Log.Error(message);
        }
    }
}
