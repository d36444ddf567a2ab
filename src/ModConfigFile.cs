/*
 * Loads a mod config through the game API. If the file is missing, it tries the same name with the
 * lhweather- prefix, then falls back to defaults. The result is written back under the requested
 * name, except when a file is there but can't be read: it is left for the user to mend.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace TalleDex
{
    /// <summary>Общие помощники: загрузка конфига с переносом из прежнего имени мода.</summary>
    public static class ModConfigFile
    {
        /// <summary>Files that were there but could not be read; migrations leave them as they are too.</summary>
        public static readonly HashSet<string> Unread = new();

        /// <summary>
        /// Читает конфиг; если его нет — берёт прежний lhweather-файл
        /// и сразу пересохраняет под новым именем.
        /// </summary>
        public static T Load<T>(ICoreAPI api, string file) where T : class, new()
        {
            T cfg = null;
            Unread.Remove(file);
            try
            {
                cfg = api.LoadModConfig<T>(file);
                // Only talledex- names are migrated; for example, talledex-cold.json looks for
                // lhweather-cold.json.
                if (cfg == null && file.StartsWith("talledex-", StringComparison.Ordinal))
                {
                    var old = "lhweather-" + file.Substring("talledex-".Length);
                    cfg = api.LoadModConfig<T>(old);
                    if (cfg != null) api.Logger.Notification("[talledex] настройки перенесены из {0} в {1}", old, file);
                }
            }
            catch (Exception ex)
            {
                api.Logger.Warning("[talledex] {0} не прочитался ({1}) — по умолчанию", file, ex.Message);
                Unread.Add(file);
                return new T();
            }
            // An absent file yields a fresh default instance. Saving right away writes the file
            // under the new name.
            cfg ??= new T();
            Save(api, cfg, file);
            return cfg;
        }

        /// <summary>
        /// Сохраняет конфиг; ошибка записи идёт только в лог.
        /// </summary>
        public static void Save<T>(ICoreAPI api, T cfg, string file)
        {
            try { api.StoreModConfig(cfg, file); }
            catch (Exception ex) { api.Logger.Warning("[talledex] {0} не сохранился: {1}", file, ex.Message); }
        }
    }
}
