/*
 * Wraps debug output. Calls to Debug are removed at compile time unless DEBUG is defined, and its
 * body is empty anyway. Trace writes through System.Diagnostics.Trace in every build and tags the
 * message with the given category, or with "[TRACE]" when the category is null, empty or
 * whitespace.
 */
using System.Diagnostics;

namespace CALTETIX.IxlaTro.Lib.Helpers
{
    internal static class Logger
    {

        /// <summary>
        /// Conditional drops both the call and the evaluation of its arguments in builds without
        /// DEBUG.
        /// </summary>
        [Conditional("DEBUG")]
        public static void Debug(object value, string category = null)
        {
        }

        /// <summary>
        /// リリースビルドでも出力できる、デバッグトレース出力
        /// </summary>
        /// <param name="value"></param>
        /// <param name="category"></param>
        public static void Trace(object value, string category = null)
        {
            // A string goes to the string overload. Anything else, including null, goes to the
            // object overload, which writes the value's ToString() text.
            if (value is string)
            {
                // 文字列の場合は、カテゴリ指定がない場合は[TRACE]を付ける
                if (!string.IsNullOrWhiteSpace(category))
                {
                    System.Diagnostics.Trace.WriteLine((string)value, category);
                }
                else
                {
                    System.Diagnostics.Trace.WriteLine((string)value, "[TRACE]");
                }
            }
            else
            {
                // オブジェクトの場合はオブジェクト名を返す
                if (!string.IsNullOrWhiteSpace(category))
                {
                    System.Diagnostics.Trace.WriteLine(value, category);
                }
                else
                {
                    System.Diagnostics.Trace.WriteLine(value, "[TRACE]");
                }
            }
        }
    }
}
