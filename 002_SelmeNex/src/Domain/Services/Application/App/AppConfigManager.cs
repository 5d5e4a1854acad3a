/*
 * Keeps one signed JSON config file in the app working directory. Get loads it once and caches it,
 * and Modify edits the cached object and writes it back. The generic Get<T> reads and verifies the
 * file, replacing it with defaults when it is missing, unparsable or fails its signature check.
 * Writes go through SaveConfig, which signs via ToSignedJson, and reads go through FromSignedJson.
 * When ReplayApp.DEBUG_EnforceOsLockdowns is set, bad files yield null instead of defaults.
 */
using System;
using System.IO;
using System.Linq;
using SelmeNex.Domain.Interfaces;
using SelmeNex.Domain.Services.Application.Remote;

namespace SelmeNex.Domain.Services.Application.App
{
    public class AppConfigManager<TConfig,TGetConfig> : IAppConfigManager<TConfig, TGetConfig> 
        where TConfig : class, TGetConfig, ISignedConfig, new()
    {
        /// <summary>
        /// Set only by the protected constructor; when null, defaults come from new T().
        /// </summary>
        private readonly Func<object> _cfgFactory;
        private readonly object _syncObj = new object();
        private TGetConfig _config;
        public string Fullname { get; internal set; }

        public AppConfigManager(IReplayAppConsts appConsts, string configName = "config.json")
        {
            if (configName == null) throw new ArgumentNullException(nameof(configName));

            // Only the last path segment of configName is kept, split on either slash, so
            // sub\app.json and sub/app.json both become app.json; a null working directory leaves
            // a relative path.
            Fullname = Path.Combine(appConsts.AppWorkingDirectory ?? "",
                configName.Split('\\', '/').Reverse().First());
        }

        protected AppConfigManager(IReplayAppConsts appConsts, Func<object> cfgFactory)
            : this(appConsts)
        {
            _cfgFactory = cfgFactory;
        }
        
        public TGetConfig Get()
        {
            // A null result from LoadConfig, possible under the lockdown flag, is not kept as a
            // cache hit, so the next call reads the file again.
            if (_config == null ) _config = LoadConfig<TConfig>(Fullname);
            return _config;
        }

        public void Modify(Action<TConfig> modifier)
        {
            // The modifier edits the cached instance in place, so anyone holding it sees the
            // change before the save completes.
            var cfg = (TConfig) Get();
            modifier(cfg);
            lock (_syncObj) _config = Save(cfg, Fullname);
        }

        public T Save<T>(T config, string path) where T : ISignedConfig
        {
            SaveConfig(path, config);
            return config;
        }

        public T Get<T>(string filename) 
            where T : class, ISignedConfig, new()
        {
            Func<T> getDefault = () =>
            {
                T def = null;
                if (_cfgFactory != null)
                    def = (T)_cfgFactory();
                else
                    def = new T();

                Save(def, filename);
                return def;
            };

            // A missing file is first written with defaults and then read back through the same
            // verification path below.
            if (!File.Exists(filename)) getDefault();

            string text;
            try
            {
                text = File.ReadAllText(filename);
            }
            catch (Exception e)
            {
                throw new Exception($"Unable to read config file '{filename}'", e);
            }

            T cfg;

            try
            {
                cfg = text.FromSignedJson<T>();
            }
            catch (ConfigSecurityException)
            {
                Logger.LogError("Config file signature error, reset to default");
                // it was tampered with on Windows, just recreate a new one
#pragma warning disable 618
                if (ReplayApp.DEBUG_EnforceOsLockdowns)
#pragma warning restore 618
                {
                    cfg = default(T);
                    return cfg;
                }
                // Defaults overwrite the rejected file on disk so the next load finds a valid
                // signature.
                var defaults = this._cfgFactory != null ? (T) this._cfgFactory() : new T();
                Save(defaults, filename);
                cfg = defaults;
            }
            catch (Exception)
            {
                Logger.LogError("Unable to deserialize config JSON:" + Environment.NewLine + text +". Reverting to defaults");
                    
#pragma warning disable 618
                if (ReplayApp.DEBUG_EnforceOsLockdowns)
#pragma warning restore 618
                {
                    cfg = default(T);
                    return cfg;
                }

                cfg = getDefault();
            }
            return cfg;
        }


        private T LoadConfig<T>(string path) where T : class, ISignedConfig, new()
        {
            try
            {
                // Any exception escaping Get<T>, such as a read or save failure, falls back to new
                // T() without writing it to disk.
                return Get<T>(path);
            }
            catch (Exception e)
            {
                Logger.LogError("While loading config. Using defaults.",e);
                return new T();
            }
        }

        private void SaveConfig<T>(string path, T config) where T : ISignedConfig
        {
            try
            {
                // The directory created is the one holding Fullname, whichever path is passed in.
                if (!Directory.Exists(Path.GetDirectoryName(Fullname)))
                {
                    var dir = Path.GetDirectoryName(Fullname);
                    if (!dir.IsNullOrWhiteSpace() && !Directory.CreateDirectory(dir).Exists)
                        throw new Exception($"There was a problem trying to create DIR({dir})");
                }

                var json = config.ToSignedJson();
                // An existing file is truncated and rewritten in place rather than replaced.
                if (!File.Exists(path))
                {
                    File.WriteAllText(path, json);
                }
                else
                {
                    using (var sw = new StreamWriter(File.Open(path, FileMode.Truncate)))
                    {
                        sw.Write(json);
                        sw.Flush();
                    }
                }
            }
            catch (Exception e)
            {
                throw new Exception("Unable to save app config to " + path + ". Error: " + e.Message, e);
            }
        }
    }
}
