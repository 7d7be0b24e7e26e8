/*
 * Byte-level helpers used by the ring buffer. The Comparer overloads either test whether a byte or
 * character pattern sits at a given offset, or search forward for its first occurrence.
 * CByte2String turns a zero-terminated byte array into a string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ObnoTo.SocketLib.Utils
{
    public class StringUtil
    {
        /// <summary>
        ///  Find and judge destData contains srcText at destOffset
        /// </summary>
        public static bool Comparer(byte[] destData, int destOffset, string srcText)
        {
            // A pattern that would run past the end of destData never matches.
            if (destOffset + srcText.Length > destData.Length)
            {
                return false;
            }
            for (int i = 0; i < srcText.Length; i++)
            {
                // Each char is compared by its numeric code with a byte, so only characters with
                // codes below 256 can ever match.
                if (srcText[i] != destData[destOffset + i])
                {
                    return false;
                }
            }
            return true;
        }
        public static bool Comparer(byte[] destData, int destOffset, byte[] srcData)
        {
            // Compares the whole of srcData starting at its first byte.
            return Comparer(destData, destOffset, srcData, 0, srcData.Length);
        }

        /// <summary>
        /// 指定开始Index，是否存在
        /// </summary>
        /// <param name="destData"></param>
        /// <param name="destOffset"></param>
        /// <param name="srcData"></param>
        /// <param name="srcOffset"></param>
        /// <param name="srcLen"></param>
        /// <returns></returns>
        public static bool Comparer(byte[] destData, int destOffset, byte[] srcData, int srcOffset, int srcLen)
        {
            // Either range running past its array gives false rather than an exception.
            if (srcOffset + srcLen > srcData.Length)
            {
                return false;
            }
            if (destOffset + srcLen > destData.Length)
            {
                return false;
            }

            for (int j = 0; j < srcLen; j++)
            {
                if (srcData[srcOffset + j] != destData[destOffset + j])
                {
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// 指定开始Index，是否存在
        /// </summary>
        /// <param name="destData"></param>
        /// <param name="destOffset"></param>
        /// <param name="srcData"></param>
        /// <param name="srcOffset"></param>
        /// <param name="srcLen"></param>
        /// <returns></returns>
        public static Int32 Comparer(byte[] destData, int destOffset, byte[] srcData, int srcOffset, int srcLen, bool isReadNext)
        {
            // Out-of-range patterns give -1, the same value as not found.
            if (srcOffset + srcLen > srcData.Length)
            {
                return -1;
            }
            if (destOffset + srcLen > destData.Length)
            {
                return -1;
            }

            // Returns the absolute index of the first full match at or after destOffset, never a
            // match crossing the array end. Example: destData length 10, destOffset 4, srcLen 3:
            // start positions 4 to 7 are tried.
            for (int i = 0; i <= destData.Length - destOffset - srcLen; i++)
            {
                if (Comparer(destData, destOffset + i, srcData, srcOffset, srcLen))
                {
                    return destOffset + i;
                }
            }
            return -1;
        }

        /// <summary>
        /// 字节数组转成字符串，直到0
        /// </summary>
        /// <param name="bs"></param>
        /// <returns></returns>
        public static string CByte2String(Byte[] bs)
        {
            // Null or empty input gives an empty string.
            if (bs == null || bs.Length <= 0)
            {
                return string.Empty;
            }
            StringBuilder sb = new StringBuilder();
            foreach (byte b in bs)
            {
                if (b == 0)
                {
                    break;
                }
                // Each byte becomes the char with the same code, and copying stops at the first
                // zero byte, which is left out.
                sb.Append((char)b);
            }
            return sb.ToString();
        }
    }
}
