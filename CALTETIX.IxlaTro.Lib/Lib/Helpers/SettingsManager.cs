/*
 * Manages JSON settings files, with one Registration per settings type T. Register builds a
 * Registration from the file name, folder and read-only flag, reads or creates the file into Data,
 * stores the registration, and then calls OnInit on the loaded object. Each SettingsBase object
 * holds a back reference to its Registration, so Read and Write called on the object go through
 * the owner of the file. That reference is marked JsonIgnore and is never saved. Instance works
 * only after Register.
 */
using CALTETIX.IxlaTro.Lib.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Text;

namespace CALTETIX.IxlaTro.Lib.Helpers
    {
    /// <summary>
    /// Json形式の設定ファイルを管理するクラス
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public static class SettingsManager<T> where T : SettingsManager<T>.SettingsBase, new()
        {
        /// <summary>
        /// The class is generic, so each closed type T has its own dictionary, and that dictionary
        /// holds at most one entry.
        /// </summary>
        private static ConcurrentDictionary<Type, Registration> _instances = new ConcurrentDictionary<Type, Registration>();

        /// <summary>
        /// 設定クラスを登録する
        /// 登録したクラスはパブリックプロパティ、フィールドをシリアライズして設定ファイルへ保存する
        /// また、設定ファイル読み込みによってオブジェクトのインスタンスが更新される
        /// </summary>
        /// <param name="filename">設定ファイルを保存するファイル名</param>
        /// <param name="folder">設定ファイルを保存する場所</param>
        /// <param name="isreadonly">設定ファイルを更新するかどうか</param>
        /// <returns>設定クラスのインスタンス</returns>
        public static T Register(string filename, AppConfig.SpecialFolder folder, bool isreadonly = false)
            {
            // Registering the same T again replaces the earlier registration, while objects
            // obtained before that keep pointing at the old one.
            var c = new Registration { _FileName = filename, _Folder = folder, _IsReadOnly = isreadonly };
            c.Read();
            _instances[typeof(T)] = c;
            // OnInit runs after the registration is stored, so overrides can already use Instance.
            c.Data.OnInit();

            return c.Data;
            }

        /// <summary>
        /// 設定ファイル全体を管理するクラス
        /// </summary>
        public class Registration
            {
            private const string _FileExtension = ".settings.json";

            public string _FileName { get; set; }
            public AppConfig.SpecialFolder _Folder { get; set; }
            /// <summary>
            /// Recomputed on every access. For a file name "user" it becomes "user.settings.json"
            /// inside the folder that AppConfig maps _Folder to.
            /// </summary>
            public string _Path => Path.Combine(AppConfig.Instance[_Folder], this._FileName + _FileExtension);

            public bool _IsReadOnly { get; set; }

            public T Data { get; set; } = new T();

            public Registration()
                {
                // Attaching the default Data here matters because Read can return without
                // replacing Data, for example when the file is missing.
                Data._Registration = this;
                }

            /// <summary>
            /// 設定ファイルからオブジェクトのインスタンスを読み込む
            /// </summary>
            /// <returns>インスタンス</returns>
            public T Read()
                {
                try
                    {
                    // A missing file gets the current defaults written to it, unless the
                    // registration is read-only, and Data is left as it is.
                    if (!File.Exists(_Path))
                        {
                        Write(false);
                        }
                    else
                        {
                        var read_data = string.Empty;
                        using (var sr = new StreamReader(_Path, Encoding.UTF8))
                            {
                                read_data = sr.ReadToEnd();
                                // Deserializing creates a new T, so callers that kept the previous
                                // Data keep a separate, stale object.
                                Data = JsonConvert.DeserializeObject<T>(read_data);
                            }

                        // デシリアライズ失敗時はILはnullが返る可能性がある
                        if (Data == null)
                            {
                            Data = new T();
                            // Empty content or literal "null" gives null, which is replaced by
                            // defaults, and the file is rewritten.
                            Write(false); // 設定ファイルの破損
                            }

                        // RegistrationをDataに登録、他オブジェクトからもこのインスタンスを参照できるようにする
                        Data._Registration = this;
                        }
                    }
                catch (Exception)
                    {
                    // 読み込み失敗
                    }

                // Any exception, such as an unreadable file or malformed JSON, is swallowed, and
                // Data stays as it was before the call.
                return Data;
                }

            /// <summary>
            /// 設定ファイルにオブジェクトのインスタンスを書き込む
            /// </summary>
            /// <param name="force">ReadOnlyな場合でも強制的に更新するかどうか</param>
            /// <returns>true: 正常に書き込みができた false: 失敗</returns>
            public bool Write(bool force = false)
            {
                try
                    {
                    // force bypasses read-only. A read-only registration without force returns
                    // false and leaves the file untouched.
                    if (force || !_IsReadOnly)
                        {
                        using (var sw = new StreamWriter(_Path, false, Encoding.UTF8))
                            {
                                // The whole file is overwritten with indented JSON, and members
                                // marked JsonIgnore, including the back reference, are left out.
                                sw.Write(JsonConvert.SerializeObject(Data, Formatting.Indented));
                            }
                            
                        return true;
                        }
                    }
                catch (Exception)
                    {
                    // 書き込み失敗
                    }
                return false;
            }

            /// <summary>
            /// 指定されたインスタンスのプロパティをこのインスタンスへコピーする
            /// </summary>
            /// <param name="src"></param>
            private void Copy(T src)
                {
                    if(src == null)
                    {
                        return;
                    }

                    foreach (var prop in typeof(T).GetProperties())
                    {
                        if (!prop.Name.StartsWith("_"))
                        {
                            prop.SetValue(this, prop.GetValue(src));
                        }
                    }
                    foreach (var field in typeof(T).GetFields())
                    {
                        if (!field.Name.StartsWith("_"))
                        {
                            field.SetValue(this, field.GetValue(src));
                        }
                    }
                }
            }

        /// <summary>
        /// 設定クラスのインスタンスを取得する
        /// </summary>
        public static T Instance
            {
            get {
                // Throws KeyNotFoundException if T has not been registered.
                return _instances[typeof(T)].Data;
                }
            }

        /// <summary>
        /// 設定クラスの基本クラス
        /// </summary>
        public class SettingsBase
            {
            [JsonIgnore]
            public Registration _Registration;

            /// <summary>
            /// 読込
            /// </summary>
            /// <returns></returns>
            public T Read()
                {
                // Returns null if this object has no registration. Otherwise it returns the
                // registration's Data, which after a successful read is a new object and not this
                // one.
                return _Registration?.Read();
                }

            /// <summary>
            /// 書込
            /// </summary>
            public void Write()
                {
                // Does nothing if this object has no registration. The write result is discarded,
                // so a failure goes unreported here.
                _Registration?.Write();
                }

            /// <summary>
            /// 初期化
            /// </summary>
            public virtual void OnInit()
                {
                }
            }
        }
    }
