/*
 * Loads ambience settings on the client and, only if the weather system has both sky and map data,
 * builds the leaf-fall and mote effects from them and registers .lhamb. The command either forces
 * late-autumn leaf fall for 120 seconds or flips a config flag, saves the file and reports both
 * effects.
 */
using System;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace TalleDex.Ambience
{
    public class AmbienceConfig
    {
        public bool LeafFall = true;
        public float LeafDensity = 1.0f;   // множитель листопада
        public bool Motes = true;          // лёгкие летящие пылинки
        public bool Fluff = true;          // пушинки одуванчиков
    }

    public class AmbienceSystem : ModSystem
    {
        /// <summary>
        /// Replaced whole on client start; the command then changes fields on this shared instance
        /// before saving it.
        /// </summary>
        public static AmbienceConfig Config = new AmbienceConfig();

        LeafFall leaves;
        Motes motes;

        public override bool ShouldLoad(EnumAppSide side) { return side == EnumAppSide.Client; }
        public override double ExecuteOrder() { return 1.15; }

        public override void StartClientSide(ICoreClientAPI api)
        {
            Config = ModConfigFile.Load<AmbienceConfig>(api, "talledex-ambience.json");
            WeatherMod wx = api.ModLoader.GetModSystem<WeatherMod>(true);
            // Without sky or map data, no effects and no command are created; Dispose tolerates
            // the nulls this leaves.
            if (wx == null || wx.Sky == null || wx.Map == null)
            {
                api.Logger.Warning("[talledex] атмосфера: нет погоды у камеры — выключена");
                return;
            }
            leaves = new LeafFall(api, wx.Sky, wx.Map);
            motes = new Motes(api, wx.Sky, wx.Map);
            api.ChatCommands.Create("lhamb")
                .WithDescription("Атмосфера: что сейчас. «.lhamb autumn» — осенний листопад на 2 мин (проверка); «leaves», «motes», «fluff» — вкл/выкл")
                .WithArgs(api.ChatCommands.Parsers.OptionalWord("what"))
                .HandleWith(a =>
                {
                    string w = a[0] as string;
                    var cfg = Config;
                    if (w == "autumn") { leaves.ForceAutumn(120f); return TextCommandResult.Success("Листопад как поздней осенью — 2 минуты."); }
                    if (w == "leaves") cfg.LeafFall = !cfg.LeafFall;
                    if (w == "motes") cfg.Motes = !cfg.Motes;
                    if (w == "fluff") cfg.Fluff = !cfg.Fluff;
                    // Any word saves the file, including unknown ones, which save an unchanged
                    // config.
                    if (w != null) ModConfigFile.Save(api, cfg, "talledex-ambience.json");
                    return TextCommandResult.Success(leaves.Describe() + "\n" + motes.Describe());
                });
        }

        public override void Dispose()
        {
            if (leaves != null) leaves.Dispose();
            if (motes != null) motes.Dispose();
            leaves = null; motes = null;
        }

        /// <summary>
        /// Smoothstep: t = (v - a) / (b - a) clamped to 0..1, then 3t² - 2t³; with a = 0 and b =
        /// 10, v = 5 gives 0.5 and v = 2.5 gives 0.15625.
        /// </summary>
        internal static float Smooth(float a, float b, float v)
        {
            float t = Math.Clamp((v - a) / (b - a), 0f, 1f);
            return t * t * (3f - 2f * t);
        }
    }
}
