/*
 * Computes a file's hash as lowercase hex with no separators. The algorithm is chosen by name from
 * SHA-1, SHA-256, SHA-384 and SHA-512, and any other name, including null, falls back to SHA-256.
 * Every failure, such as a missing or locked file, gives an empty string instead of an exception.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace CALTETIX.IxlaTro.Lib.Helpers
{
    public class Hash
    {
        /// <summary>
        /// ファイルのハッシュ値を計算する
        /// </summary>
        /// <param name="filename">対象のファイル名</param>
        /// <param name="algorithm">ハッシュの算出アルゴリズム("SHA1" "SHA256" "SHA384" "SHA512", default: "SHA256")</param>
        /// <returns>計算したハッシュ値</returns>
        public static string ComputeHash(string filename, string algorithm)
        {
            try
            {
                using (var fs = new FileStream(filename, FileMode.Open, FileAccess.Read))
                {
                    HashAlgorithm alg;
                    // Names match case-sensitively, so "sha1" goes to the default branch and
                    // produces SHA-256.
                    switch (algorithm)
                    {
                        case "SHA1":
                            alg = SHA1.Create();
                            break;

                        case "SHA256":
                            alg = SHA256.Create();
                            break;

                        case "SHA384":
                            alg = SHA384.Create();
                            break;

                        case "SHA512":
                            alg = SHA512.Create();
                            break;

                        default:
                            alg = SHA256.Create();
                            break;
                    }

                    var hash = BitConverter.ToString(alg.ComputeHash(fs));
                    alg.Dispose();
                    // BitConverter gives text such as "AB-01-FF". Lowercasing and removing the
                    // dashes turns it into "ab01ff", which is 64 characters for SHA-256.
                    return hash.ToLower().Replace("-", "");
                }
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }
    }
}
