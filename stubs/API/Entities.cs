/*
 * Stand-in for the game's API (Vintagestory.API.Common.Entities and the entity classes in
 * Vintagestory.API.Common): entities, their position, properties, attributes and stats. The
 * stand-in engine moves them and raises their death events.
 */
using System;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common.Entities
{
    public abstract class Entity : RegistryObject
    {
        public SyncedTreeAttribute Attributes = new();
        public SyncedTreeAttribute WatchedAttributes = new();
        public long EntityId;
        public bool FeetInLiquid;
        public bool OnGround = true;
        public bool Swimming;
        public Cuboidf SelectionBox = new Cuboidf(-0.3f, 0, -0.3f, 0.3f, 1.8f, 0.3f);
        public EntityStats Stats = new();
        public IWorldAccessor World;
        public virtual bool Alive { get; set; } = true;
        public virtual bool IsCreature => true;
        public virtual Vec3d LocalEyePos { get; set; } = new Vec3d(0, 1.6, 0);
        public EntityPos Pos { get; private set; } = new EntityPos();
        /// <summary>
        /// In this stub ServerPos returns the same object as Pos, so a change to one shows in the
        /// other; in the game the server position and the client position are separate objects.
        /// </summary>
        public EntityPos ServerPos => Pos;
        public EntityProperties Properties { get; protected set; }

        /// <summary>Raised by the stand-in game when the entity dies or is removed, on both sides.</summary>
        public static event Action<Entity, EnumDespawnReason> Died;

        public void SetProperties(EntityProperties props)
        {
            Properties = props;
            Code = props?.Code;
        }

        public virtual void Die(EnumDespawnReason reason = EnumDespawnReason.Death, DamageSource damageSourceForDeath = null)
        {
            if (!Alive) return;
            Alive = false;
            Died?.Invoke(this, reason);
        }
    }

    public class EntityClientProperties
    {
        public Vintagestory.API.Client.EntityRenderer Renderer;
    }

    public class EntityDespawnData
    {
        public EnumDespawnReason Reason;
        public DamageSource DamageSourceForDeath;
    }

    public class EntityPos
    {
        public Vec3d Motion = new Vec3d();
        public virtual double X { get; set; }
        public virtual double Y { get; set; }
        public virtual double Z { get; set; }
        public virtual float Yaw { get; set; }
        public virtual float Pitch { get; set; }
        public BlockPos AsBlockPos => new BlockPos((int)Math.Floor(X), (int)Math.Floor(Y), (int)Math.Floor(Z), 0);
        public Vec3d XYZ => new Vec3d(X, Y, Z);

        /// <summary>The look direction: yaw 0 faces -Z, as the mod reads yaw ("ahead" is -sin, -cos); pitch up is positive.</summary>
        public Vec3f GetViewVector()
        {
            float cp = MathF.Cos(Pitch);
            return new Vec3f(-MathF.Sin(Yaw) * cp, MathF.Sin(Pitch), -MathF.Cos(Yaw) * cp);
        }

        public void SetPos(double x, double y, double z) { X = x; Y = y; Z = z; }
    }

    public class EntityProperties
    {
        public JsonObject Attributes;
        public EntityClientProperties Client = new();
        public AssetLocation Code;
    }
}

namespace Vintagestory.API.Common
{
    using Vintagestory.API.Common.Entities;

    public class EntityAgent : Entity
    {
        public EntityControls Controls { get; } = new EntityControls();
        public IMountableSeat MountedOn { get; protected set; }
    }

    public class EntityHumanoid : EntityAgent { }

    public class EntityPlayer : EntityHumanoid
    {
        public Vec3d CameraPos = new Vec3d();
        public string PlayerUID;
    }
}
