/*
 * Helpers for parsing and formatting strings. Convert<T> turns text into DateTime, int, long,
 * double or an enum, and returns default(T) when parsing fails or the type is not supported.
 * NoControl removes control characters. Format applies string.Format only when the template
 * contains "{0}", and otherwise, or on failure, returns the input unchanged.
 */
using System;
using System.Linq;

namespace CALTETIX.IxlaTro.Lib.Helpers
{
    public static class StringEx
    {
        /// <summary>
        /// 指定されたオブジェクトの型へ変換する
        /// </summary>
        /// <typeparam name="T">変換するオブジェクトの型</typeparam>
        /// <param name="self"></param>
        /// <param name="opt">オプション指定(RFC1123 VS. YYYYMMdd hhmmss)</param>
        /// <returns></returns>
        public static T Convert<T>(this string self, string opt = null)
        {
            var t = typeof(T);
            // Nullable targets use the same parsers, so a failed parse gives null for int? but 0
            // for int.
            if (t == typeof(DateTime) || t == typeof(DateTime?))
            {
                DateTime tmp;
                if (DateTime.TryParse(self, out tmp))
                {
                    // The option "utc", in any case, converts the parsed value with ToLocalTime,
                    // which treats a value of unspecified kind as UTC. Any other option returns
                    // the parsed value as it is.
                    if (opt?.ToLower() == "utc")
                    {
                        return (T)(object)tmp.ToLocalTime();
                    }
                    return (T)(object)tmp;
                }
            }
            else if (t == typeof(int) || t == typeof(int?))
            {
                // "Infinity" in any case maps to int.MaxValue. For int targets, self must not be
                // null.
                if (self.ToLower() == "infinity")
                {
                    return (T)(object)int.MaxValue;
                }

                if (int.TryParse(self, out var i))
                {
                    return (T)(object)i;
                }
            }
            else if (t == typeof(long) || t == typeof(long?))
            {
                if (long.TryParse(self, out var l))
                {
                    return (T)(object)l;
                }
            }
            else if (t == typeof(double) || t == typeof(double?))
            {
                if (double.TryParse(self, out var d))
                {
                    return (T)(object)d;
                }
            }
            else if (t.IsEnum)
            {
                // IsDefined with a string matches names exactly and is case-sensitive, so "1" or a
                // differently cased name gives default.
                if (Enum.IsDefined(t, self))
                {
                    return (T)Enum.Parse(t, self);
                }
            }

            return default(T);
        }

        /// <summary>
        /// 制御文字を取り除いた文字列を返す
        /// </summary>
        /// <param name="self"></param>
        /// <returns></returns>
        public static string NoControl(this string self)
        {
            // Strips characters such as carriage return, line feed and tab.
            return new string((from c in self where !char.IsControl(c) select c).ToArray());
        }

        /// <summary>
        /// 文字列へ引数を代入する
        /// 整形不能の場合は整形せずに返す(整形不能の場合は例外を発生させないようにcatchで吸収する)
        /// </summary>
        /// <param name="self">整形する文字列</param>
        /// <param name="opts">文字列整形の引数</param>
        /// <returns></returns>
        public static string Format(this string self, object[] opts)
        {
            if(string.IsNullOrWhiteSpace(self))
            {
                return self;
            }

            // "Hi {0}" with ["Bob"] gives "Hi Bob". "{0} {1}" with a single argument throws
            // FormatException, which is caught, and the template is returned as it is. A template
            // that uses only "{1}" is never formatted.
            if(self.Contains("{0}"))
            {
                try
                {
                    return string.Format(self, opts);
                }
                catch {}
            }

            return self;
        }
    }
}
