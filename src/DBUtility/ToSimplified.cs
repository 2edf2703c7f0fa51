/*
 * Converts Chinese text to simplified characters through the Windows LCMapString call, and
 * converts full-width characters to their half-width ASCII forms by plain code-point arithmetic.
 */
using System.Runtime.InteropServices;

namespace DBUtility
{
    /// <summary>
    /// 繁体字简体字相互转换
    /// </summary>
    public class ToSimplified
    {
        private const int LOCALE_SYSTEM_DEFAULT = 0x0800;
        private const int LCMAP_SIMPLIFIED_CHINESE = 0x02000000;
        private const int LCMAP_TRADITIONAL_CHINESE = 0x04000000;

        [DllImport("kernel32", EntryPoint = "LCMapString", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern int LCMapString(int Locale, int dwMapFlags,
          string lpSrcStr, int cchSrc, [Out] string lpDestStr, int cchDest);

        /// <summary>
        /// 转换成简体字
        /// </summary>
        /// <param name="source"></param>
        /// <returns></returns>

        public static string ToSimplifieds(string source)
        {
            // The destination is a space-filled string of the source length, passed as the output
            // buffer; the method returns that string, relying on LCMapString writing the mapped
            // characters into it, and ignores the call's return value. A null source throws before
            // the call.
            string target = new string(' ', source.Length);
            LCMapString(LOCALE_SYSTEM_DEFAULT, LCMAP_SIMPLIFIED_CHINESE, source, source.Length, target, source.Length);
            return target;
        }

        public static string ToDBC(string input)
        {
            char[] c = input.ToCharArray();
            for (int i = 0; i < c.Length; i++)
            {
                // U+3000, the full-width space, becomes an ordinary space.
                if (c[i] == 12288)
                {
                    c[i] = (char)32;
                    continue;
                }
                // Full-width forms U+FF01 to U+FF5E sit 65248 above their ASCII counterparts; for
                // example full-width A (65313) becomes 65, 'A'. Every other character is copied
                // unchanged.
                if (c[i] > 65280 && c[i] < 65375)
                    c[i] = (char)(c[i] - 65248);
            }
            return new string(c);
        }


    }
}
