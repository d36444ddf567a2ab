/*
 * Client-only mod system that loads the forest-life config, builds the mosquito, woodpecker and
 * forest sound systems on top of the weather mod's sky and map, and registers the lhforest chat
 * command. If the weather mod or its Sky or Map is missing, it logs a warning and stays inert, and
 * the null checks in Dispose allow for that.
 */
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;

namespace TalleDex.Forest
{
    public class ForestLifeConfig
    {
        public bool Mosquitoes = true;
        public bool Woodpecker = true;
        public float InsectVolume = 0.6f;
        public bool ForestSounds = true;
        public float ForestVolume = 0.8f;
    }

    public class ForestLife : ModSystem
    {
        /// <summary>
        /// Static, so the effect classes can read it; StartClientSide replaces it with the loaded
        /// file.
        /// </summary>
        public static ForestLifeConfig Config = new ForestLifeConfig();

        Mosquitoes mosq;
        Woodpecker peck;
        ForestSounds sounds;

        public override bool ShouldLoad(EnumAppSide side) { return side == EnumAppSide.Client; }
        /// <summary>
        /// An order of 1.1 places it after mod systems with lower order values.
        /// </summary>
        public override double ExecuteOrder() { return 1.1; }

        public override void StartClientSide(ICoreClientAPI api)
        {
            Config = ModConfigFile.Load<ForestLifeConfig>(api, "talledex-forestlife.json");
            var weather = api.ModLoader.GetModSystem<TalleDex.WeatherMod>(true);
            if (weather == null || weather.Sky == null || weather.Map == null)
            {
                api.Logger.Warning("[talledex] живность леса: нет погоды у камеры — выключена");
                return;
            }
            mosq = new Mosquitoes(api, weather.Sky, weather.Map);
            peck = new Woodpecker(api, weather.Sky, weather.Map);
            sounds = new ForestSounds(api, weather.Sky, weather.Map);
            api.ChatCommands.Create("lhforest")
                .WithDescription("Живность леса: что сейчас (комары, дятел, звуки); «.lhforest peck» — дятел на ближайшем дереве; «sing», «cuckoo», «owl» — звук леса рядом сейчас")
                .WithArgs(api.ChatCommands.Parsers.OptionalWord("what"))
                .HandleWith(a =>
                {
                    // With no word, a[0] is null; both that and an unknown word fall through to
                    // the status report.
                    string w = a[0] as string;
                    if (w == "peck") return TextCommandResult.Success(peck.Force());
                    if (w == "sing" || w == "cuckoo" || w == "owl") return TextCommandResult.Success(sounds.Force(w));
                    return TextCommandResult.Success(mosq.Describe() + "\n" + peck.Describe() + "\n" + sounds.Describe());
                });
        }

        public override void Dispose()
        {
            if (mosq != null) mosq.Dispose();
            if (peck != null) peck.Dispose();
            if (sounds != null) sounds.Dispose();
            mosq = null;
            peck = null;
            sounds = null;
        }

        /// <summary>
        /// Smoothstep between a and b. With a = 0 and b = 10, v = 5 gives t = 0.5 and a result of
        /// 0.5, while v = 2.5 gives t = 0.25 and a result of 0.15625.
        /// </summary>
        internal static float Smooth(float a, float b, float v)
        {
            float t = System.Math.Clamp((v - a) / (b - a), 0f, 1f);
            return t * t * (3f - 2f * t);
        }
    }
}
