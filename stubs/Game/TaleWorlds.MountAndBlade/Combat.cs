// Stand-in for the game's API: the data of hits, blows and weapons in a mission. Plain values; no
// combat is computed.
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.ObjectSystem;

namespace TaleWorlds.MountAndBlade
{
    public enum AgentAttackType
    {
        Standard,
        Bash,
        Kick,
        Collision,
    }

    public enum CombatCollisionResult
    {
        None,
        StrikeAgent,
        Blocked,
    }

    [System.Flags]
    public enum CombatHitResultFlags
    {
        NormalHit = 0,
    }

    public struct BlowWeaponRecord
    {
        public ItemObject ItemFromWeaponKind;
        public WeaponComponentData WeaponData;
        public int AffectorWeaponSlotOrMissileIndex;
        public sbyte WeaponAttachBoneIndex;
        public Vec3 Velocity;
        public bool IsMissile;

        public WeaponClass WeaponClass => WeaponData?.WeaponClass ?? WeaponClass.Undefined;

        public void FillAsMeleeBlow(ItemObject item, WeaponComponentData weaponComponentData, int affectorWeaponSlot, sbyte weaponAttachBoneIndex)
        {
            ItemFromWeaponKind = item;
            WeaponData = weaponComponentData;
            AffectorWeaponSlotOrMissileIndex = affectorWeaponSlot;
            WeaponAttachBoneIndex = weaponAttachBoneIndex;
            IsMissile = false;
        }
    }

    public struct Blow
    {
        public int OwnerId;
        public BlowWeaponRecord WeaponRecord;
        public Vec3 GlobalPosition;
        public Vec3 Direction;
        public Vec3 SwingDirection;
        public int InflictedDamage;
        public int SelfInflictedDamage;
        public float BaseMagnitude;
        public float DefenderStunPeriod;
        public float AbsorbedByArmor;
        public float MovementSpeedDamageModifier;
        public StrikeType StrikeType;
        public AgentAttackType AttackType;
        public BlowFlags BlowFlag;
        public DamageTypes DamageType;
        public sbyte BoneIndex;
        public BoneBodyPartType VictimBodyPart;
        public bool DamageCalculated;
        public bool IsFallDamage;

        public Blow(int ownerId)
        {
            this = default;
            OwnerId = ownerId;
        }

        public bool IsMissile => WeaponRecord.IsMissile;
    }

    public struct AttackCollisionData
    {
        public bool AttackBlockedWithShield { get; private set; }
        public bool CorrectSideShieldBlock { get; private set; }
        public bool IsAlternativeAttack { get; private set; }
        public bool IsColliderAgent { get; private set; }
        public bool CollidedWithShieldOnBack { get; private set; }
        public bool IsMissile { get; private set; }
        public bool MissileBlockedWithWeapon { get; private set; }
        public bool MissileHasPhysics { get; private set; }
        public bool EntityExists { get; private set; }
        public bool ThrustTipHit { get; private set; }
        public bool MissileGoneUnderWater { get; private set; }
        public bool MissileGoneOutOfBorder { get; private set; }
        public CombatCollisionResult CollisionResult { get; private set; }
        public int AffectorWeaponSlotOrMissileIndex { get; private set; }
        public int StrikeType { get; private set; }
        public int DamageType { get; private set; }
        public sbyte CollisionBoneIndex { get; private set; }
        public BoneBodyPartType VictimHitBodyPart { get; private set; }
        public int PhysicsMaterialIndex { get; private set; }
        public Agent.UsageDirection AttackDirection { get; private set; }
        public sbyte WeaponAttachBoneIndex { get; private set; }
        public CombatHitResultFlags CollisionHitResultFlags { get; private set; }
        public float AttackProgress { get; private set; }
        public float CollisionDistanceOnWeapon { get; private set; }
        public float AttackerStunPeriod { get; private set; }
        public float DefenderStunPeriod { get; private set; }
        public float MissileTotalDamage { get; private set; }
        public float MissileStartingBaseSpeed { get; private set; }
        public float ChargeVelocity { get; private set; }
        public float FallSpeed { get; private set; }
        public Vec3 WeaponRotUp { get; private set; }
        public Vec3 WeaponBlowDir { get; private set; }
        public Vec3 CollisionGlobalPosition { get; private set; }
        public Vec3 MissileVelocity { get; private set; }
        public Vec3 MissileStartingPosition { get; private set; }
        public Vec3 VictimAgentCurVelocity { get; private set; }
        public Vec3 CollisionGlobalNormal { get; private set; }
        public float BaseMagnitude { get; set; }
        public float MovementSpeedDamageModifier { get; set; }
        public int AbsorbedByArmor { get; set; }
        public bool IsHorseCharge => ChargeVelocity > 0f;
        public bool IsFallDamage => FallSpeed > 0f;

        public static AttackCollisionData GetAttackCollisionDataForDebugPurpose(
            bool attackBlockedWithShield, bool correctSideShieldBlock, bool isAlternativeAttack, bool isColliderAgent,
            bool collidedWithShieldOnBack, bool isMissile, bool isMissileBlockedWithWeapon, bool missileHasPhysics,
            bool entityExists, bool thrustTipHit, bool missileGoneUnderWater, bool missileGoneOutOfBorder,
            CombatCollisionResult collisionResult, int affectorWeaponSlotOrMissileIndex, int strikeType, int damageType,
            sbyte collisionBoneIndex, BoneBodyPartType victimHitBodyPart, sbyte weaponAttachBoneIndex,
            Agent.UsageDirection attackDirection, int physicsMaterialIndex, CombatHitResultFlags hitResultFlags,
            float attackProgress, float collisionDistanceOnWeapon, float attackerStunPeriod, float defenderStunPeriod,
            float missileTotalDamage, float missileStartingBaseSpeed, float chargeVelocity, float fallSpeed,
            Vec3 weaponRotUp, Vec3 weaponBlowDir, Vec3 collisionGlobalPosition, Vec3 missileVelocity,
            Vec3 missileStartingPosition, Vec3 victimAgentCurVelocity, Vec3 groundNormal)
        {
            return new AttackCollisionData
            {
                AttackBlockedWithShield = attackBlockedWithShield,
                CorrectSideShieldBlock = correctSideShieldBlock,
                IsAlternativeAttack = isAlternativeAttack,
                IsColliderAgent = isColliderAgent,
                CollidedWithShieldOnBack = collidedWithShieldOnBack,
                IsMissile = isMissile,
                MissileBlockedWithWeapon = isMissileBlockedWithWeapon,
                MissileHasPhysics = missileHasPhysics,
                EntityExists = entityExists,
                ThrustTipHit = thrustTipHit,
                MissileGoneUnderWater = missileGoneUnderWater,
                MissileGoneOutOfBorder = missileGoneOutOfBorder,
                CollisionResult = collisionResult,
                AffectorWeaponSlotOrMissileIndex = affectorWeaponSlotOrMissileIndex,
                StrikeType = strikeType,
                DamageType = damageType,
                CollisionBoneIndex = collisionBoneIndex,
                VictimHitBodyPart = victimHitBodyPart,
                WeaponAttachBoneIndex = weaponAttachBoneIndex,
                AttackDirection = attackDirection,
                PhysicsMaterialIndex = physicsMaterialIndex,
                CollisionHitResultFlags = hitResultFlags,
                AttackProgress = attackProgress,
                CollisionDistanceOnWeapon = collisionDistanceOnWeapon,
                AttackerStunPeriod = attackerStunPeriod,
                DefenderStunPeriod = defenderStunPeriod,
                MissileTotalDamage = missileTotalDamage,
                MissileStartingBaseSpeed = missileStartingBaseSpeed,
                ChargeVelocity = chargeVelocity,
                FallSpeed = fallSpeed,
                WeaponRotUp = weaponRotUp,
                WeaponBlowDir = weaponBlowDir,
                CollisionGlobalPosition = collisionGlobalPosition,
                MissileVelocity = missileVelocity,
                MissileStartingPosition = missileStartingPosition,
                VictimAgentCurVelocity = victimAgentCurVelocity,
                CollisionGlobalNormal = groundNormal,
            };
        }
    }

    /// <summary>The blow that took an agent out of the mission.</summary>
    public struct KillingBlow
    {
        public readonly int OwnerId;
        public readonly int InflictedDamage;
        public readonly DamageTypes DamageType;
        public readonly BoneBodyPartType VictimBodyPart;
        public readonly Vec3 BlowPosition;
        public readonly bool IsMissile;
        private readonly bool _isValid;

        public KillingBlow(Blow blow, Vec3 ragdollImpulsePoint, Agent attackerAgent)
        {
            OwnerId = attackerAgent?.Index ?? blow.OwnerId;
            InflictedDamage = blow.InflictedDamage;
            DamageType = blow.DamageType;
            VictimBodyPart = blow.VictimBodyPart;
            BlowPosition = ragdollImpulsePoint;
            IsMissile = blow.IsMissile;
            _isValid = true;
        }

        public bool IsValid => _isValid;
    }

    /// <summary>A weapon as an agent holds it in a mission.</summary>
    public struct MissionWeapon
    {
        public static readonly MissionWeapon Invalid = default;

        private MissionWeapon[] _ammoWeapon;

        public MissionWeapon(ItemObject item, ItemModifier itemModifier, Banner banner, short amount = 1)
        {
            Item = item;
            ItemModifier = itemModifier;
            Banner = banner;
            Amount = amount;
            CurrentUsageIndex = 0;
            _ammoWeapon = null;
        }

        public ItemObject Item { get; }
        public ItemModifier ItemModifier { get; }
        public Banner Banner { get; }
        public short Amount { get; set; }
        public int CurrentUsageIndex { get; set; }
        public bool IsEmpty => Item == null;
        public int WeaponsCount => 1;
        public WeaponComponentData CurrentUsageItem => null;
        public MissionWeapon AmmoWeapon => _ammoWeapon != null && _ammoWeapon.Length > 0 ? _ammoWeapon[0] : Invalid;

        /// <summary>Loads the weapon with the given ammo.</summary>
        internal void ReloadAmmo(MissionWeapon ammoWeapon, short amount)
        {
            ammoWeapon.Amount = amount;
            _ammoWeapon = new[] { ammoWeapon };
        }

        public float GetModifiedThrustDamageForCurrentUsage() => 0f;

        public WeaponData GetWeaponData(bool needBatchedVersionForMeshes) => default;

        public WeaponStatsData[] GetWeaponStatsData() => new WeaponStatsData[0];

        public WeaponStatsData GetWeaponStatsDataForUsage(int usageIndex) => default;

        public WeaponData GetAmmoWeaponData(bool needBatchedVersion) => default;

        public WeaponStatsData[] GetAmmoWeaponStatsData() => new WeaponStatsData[0];
    }
}
