using System;

namespace ObnoTo.SocketLib.Utils
{
    /// <summary>
    /// 字节转换类。
    /// </summary>
    public class ConvertUtil
    {
        /// <summary>
        /// 把offset处的两个字节按小端顺序转成UInt16。
        /// </summary>
        /// <param name="bytes">字节数组。</param>
        /// <param name="offset">起始位置。</param>
        /// <returns>一个UInt16。</returns>
        public static UInt16 BytesToUInt16_Little(byte[] bytes, int offset)
        {
            return (UInt16)(bytes[offset] | (bytes[offset + 1] << 8));
        }
    }
}
