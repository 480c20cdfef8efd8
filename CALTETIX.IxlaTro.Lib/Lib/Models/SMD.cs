using CALTETIX.IxlaTro.Lib.Helpers;
using CALTETIX.IxlaTro.Lib.Services;
using System;
using System.IO;
using System.Threading;
using System.Xml.Serialization;

namespace CALTETIX.IxlaTro.Lib.Models
{
    /// <summary>
    /// SystemManagedData.xml に保存するシステム管理データ
    /// </summary>
    public static class SMD
    {
        private static readonly SemaphoreSlim _Lock = new SemaphoreSlim(1, 1);
        private static readonly XmlSerializer _Serializer = new XmlSerializer(typeof(SystemManagedData));
        private static SystemManagedData _Instance;

        private static string FilePath => Path.Combine(APISettings.Instance.XmlOutputDir, LavieWizConfig.API_XML_SystemManagedData);

        public static SystemManagedData Instance => _Instance ?? (Interlocked.CompareExchange(ref _Instance, Read(), null) ?? _Instance);

        /// <summary>
        /// 保存内容から作り直した複製
        /// </summary>
        public static SystemManagedData Clone
        {
            get
            {
                using (var sw = new StringWriter())
                {
                    _Serializer.Serialize(sw, Instance);
                    using (var sr = new StringReader(sw.ToString()))
                    {
                        return (SystemManagedData)_Serializer.Deserialize(sr);
                    }
                }
            }
        }

        private static SystemManagedData Read()
        {
            try
            {
                if (File.Exists(FilePath))
                {
                    using (var fs = File.OpenRead(FilePath))
                    {
                        return (SystemManagedData)_Serializer.Deserialize(fs);
                    }
                }
            }
            catch (Exception)
            {
            }
            return new SystemManagedData();
        }

        /// <summary>
        /// SystemManagedData.xml へ保存する
        /// </summary>
        /// <param name="lockit">保存中に排他ロックを取るかどうか（ロック中に呼ぶときは false）</param>
        public static void Write(bool lockit = true)
        {
            using (lockit ? new SemaLock(false) : null)
            {
                using (var fs = File.Create(FilePath))
                {
                    _Serializer.Serialize(fs, Instance);
                }
            }
        }

        /// <summary>
        /// システム管理データの排他ロック
        /// </summary>
        public class SemaLock : IDisposable
        {
            private readonly bool _Save;

            /// <param name="save">解放時に保存するかどうか</param>
            public SemaLock(bool save)
            {
                _Save = save;
                _Lock.Wait();
            }

            public void Dispose()
            {
                try
                {
                    if (_Save) Write(false);
                }
                finally
                {
                    _Lock.Release();
                }
            }
        }
    }

    /// <summary>
    /// ソフトウェア更新Toastの表示状態
    /// </summary>
    public enum ToastStates
    {
        None,
        Shown,
    }

    /// <summary>
    /// アップデータ照会の結果
    /// </summary>
    public enum LookupUpdateResult
    {
        Success,
        Error,
        ServerBudy,
    }

    /// <summary>
    /// アップデータ照会のリトライタイマー（Core が登録する）
    /// </summary>
    public interface ILookupUpdateRetryTimer
    {
        void SetRetry(LookupUpdateResult result);
    }

    /// <summary>
    /// ギフト照会のリトライタイマー（Core が登録する）
    /// </summary>
    public interface ILookupGiftRetryTimer
    {
        void SetRetry(LookupUpdateResult result);
    }

    /// <summary>
    /// 照会結果の集計（Core が登録する）
    /// </summary>
    public interface IUpdaterAggregation
    {
        void Aggregate(UpdateTarget target, SystemManagedData smd);
    }
}
