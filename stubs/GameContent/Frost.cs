/*
 * Stand-in for the game's frost visuals: the freezing perception effect (Vintagestory.API.Client),
 * which the stand-in runs before every frame, and the entity shape renderer's frost fields
 * (Vintagestory.GameContent), the player's renderer. Both follow the player's
 * freezingEffectStrength as the game's own do; the mod patches or overrides them. /freezing sets
 * that strength.
 */
using System;
using System.Runtime.CompilerServices;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Client;

namespace Vintagestory.API.Client
{
    public partial class FreezingPerceptionEffect : PerceptionEffect
    {
        public FreezingPerceptionEffect(ICoreClientAPI capi) : base(capi) { }

        /// <summary>The vanilla frost vignette: the player's freezing strength goes to the shader uniform.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnBeforeGameRender(float dt)
        {
            var e = capi.World.Player?.Entity;
            if (e == null) return;
            capi.Render.ShaderUniforms.FrostVignetting = e.WatchedAttributes.GetFloat("freezingEffectStrength", 0);
        }
    }
}

namespace Vintagestory.GameContent
{
    public delegate float OnGetFrostAlpha();

    public partial class EntityShapeRenderer : EntityRenderer
    {
        public float frostAlpha;
        public float targetFrostAlpha;
        public OnGetFrostAlpha getFrostAlpha;

        public EntityShapeRenderer(Entity entity, ICoreClientAPI api) : base(entity, api) { }

        /// <summary>Each frame the model frost eases towards the entity's freezing strength.</summary>
        public void BeforeRender(float dt)
        {
            targetFrostAlpha = getFrostAlpha != null ? getFrostAlpha() : entity.WatchedAttributes.GetFloat("freezingEffectStrength", 0);
            frostAlpha += (targetFrostAlpha - frostAlpha) * System.Math.Min(1f, dt * 2f);
        }
    }
}

namespace StandIn
{
    public partial class Game
    {
        /// <summary>/freezing &lt;0-1&gt;: the player's freezingEffectStrength, which the game's body warmth sets as the player freezes.</summary>
        [GameCommand("/freezing")]
        string CmdFreezing(string[] a)
        {
            var w = Player.Entity.WatchedAttributes;
            if (a.Length > 0)
            {
                w.SetFloat("freezingEffectStrength", Math.Clamp(Num(a[0]), 0, 1));
                w.MarkPathDirty("freezingEffectStrength");
            }
            return $"freezing {w.GetFloat("freezingEffectStrength"):0.00}";
        }
    }
}
