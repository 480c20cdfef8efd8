/*
 * Managed wrappers around the Wintrust catalog admin API that add a catalog file to, or remove one
 * from, the system catalog store. Both methods acquire an admin context with the subsystem GUID,
 * perform one operation, and release the context in finally. UpdateService calls AddCatalog after
 * a successful install and RemoveCatalog at the start of uninstall.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace CALTETIX.IxlaTro.Loader.Services
{
    public static class CatTool
    {
        /// <summary>
        /// Nested and private so the raw P/Invoke signatures are reachable only through AddCatalog
        /// and RemoveCatalog.
        /// </summary>
        private static class NativeMethods
        {
            /// <summary>
            /// A bool return marshals as the Win32 four-byte BOOL, matching these functions' native
            /// return type.
            /// </summary>
            [DllImport("Wintrust.dll", EntryPoint = "CryptCATAdminAcquireContext")]
            public static extern bool CryptCATAdminAcquireContext(
                out IntPtr phCatAdmin,
                ref Guid pgSubsystem,
                uint dwFlags
                );

            [DllImport("Wintrust.dll", EntryPoint = "CryptCATAdminReleaseContext")]
            public static extern bool CryptCATAdminReleaseContext(
                IntPtr hCatAdmin,
                uint dwFlags
                );

            /// <summary>
            /// CharSet.Unicode together with LPWStr passes both paths as wide strings, as the
            /// native API expects.
            /// </summary>
            [DllImport("Wintrust.dll", EntryPoint = "CryptCATAdminAddCatalog", CharSet = CharSet.Unicode)]
            public static extern IntPtr CryptCATAdminAddCatalog(
                IntPtr hCatAdmin,
                [MarshalAs(UnmanagedType.LPWStr)] string pwszCatalogFile,
                [MarshalAs(UnmanagedType.LPWStr)] string pwszSelectBaseName,
                uint dwFlags
                );

            [DllImport("Wintrust.dll", EntryPoint = "CryptCATAdminReleaseCatalogContext")]
            public static extern bool CryptCATAdminReleaseCatalogContext(
                IntPtr hCatAdmin,
                IntPtr hCatInfo,
                uint dwFlags
                );

            [DllImport("Wintrust.dll", EntryPoint = "CryptCATAdminRemoveCatalog", CharSet = CharSet.Unicode)]
            public static extern bool CryptCATAdminRemoveCatalog(
                IntPtr hCatAdmin,
                [MarshalAs(UnmanagedType.LPWStr)] string pwszCatalogFile,
                uint dwFlags
            );
        }

        /// <summary>
        /// Passed by reference as the pgSubsystem argument when acquiring the admin context.
        /// </summary>
        private const string driverActionVerifyGuid = "{F750E6C3-38EE-11D1-85E5-00C04FC295EE}";

        /// <summary>
        /// catを信頼されたカタログに追加
        /// </summary>
        /// <param name="catPath">catファイルのパス</param>
        /// <returns></returns>
        public static bool AddCatalog(string catPath)
        {
            IntPtr catAdmin = IntPtr.Zero;
            try
            {
                Guid g = new Guid(driverActionVerifyGuid);
                // If acquisition fails, catAdmin stays IntPtr.Zero, so the finally block skips the
                // release.
                if (!NativeMethods.CryptCATAdminAcquireContext(out catAdmin, ref g, 0)) { return false; }

                // The member name is the file name of the path, e.g. "C:\pkg\x.cat" gives "x.cat".
                // RemoveCatalog must later be given that same name.
                var catInfo = NativeMethods.CryptCATAdminAddCatalog(catAdmin, catPath, Path.GetFileName(catPath), 0);
                if (catInfo == IntPtr.Zero) { return false; }
                // The catalog info handle returned by the add must be released before the admin
                // context itself.
                NativeMethods.CryptCATAdminReleaseCatalogContext(catAdmin, catInfo, 0);

                //成功
            }
            catch (Exception)
            {
            }
            finally
            {
                // This finally block also runs on the early "return false" paths, so a context
                // acquired before a failed add is still released.
                if (catAdmin != IntPtr.Zero)
                {
                    NativeMethods.CryptCATAdminReleaseContext(catAdmin, 0);
                }
            }

            // Reached unless one of the two native calls reported failure.
            return true;
        }
        
        /// <summary>
        /// 信頼されたカタログからcatを削除
        /// </summary>
        /// <param name="catName">catファイル名</param>
        /// <returns></returns>
        public static bool RemoveCatalog(string catName)
        {
            IntPtr catAdmin = IntPtr.Zero;
            try
            {
                Guid g = new Guid(driverActionVerifyGuid);
                if (!NativeMethods.CryptCATAdminAcquireContext(out catAdmin, ref g, 0)) { return false; }

                // Takes only the catalog's member name, not a path. Uninstall passes the file name
                // that Install registered through AddCatalog.
                if (!NativeMethods.CryptCATAdminRemoveCatalog(catAdmin, catName, 0)) { return false; }

                //成功
            }
            catch (Exception)
            {
            }
            finally
            {
                if (catAdmin != IntPtr.Zero)
                {
                    NativeMethods.CryptCATAdminReleaseContext(catAdmin, 0);
                }
            }

            return true;
        }
    }
}
