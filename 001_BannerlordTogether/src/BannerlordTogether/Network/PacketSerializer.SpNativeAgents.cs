/*
 * Converts single-player native battle packets to and from LiteNetLib byte arrays. Each Serialize
 * method starts from CreateWriter with its PacketType and writes fields in a fixed order, and its
 * paired Deserialize method reads them back in that same order from CreateReader, so any change to
 * one side must be mirrored on the other. The agent-state batch saves space with a per-entry field
 * mask and quantized values built from the private helpers at the top. The spawn and death readers
 * check the remaining length before their trailing fields, so shorter payloads still decode and
 * the missing fields get defaults.
 */
namespace BannerlordTogether.Network
{
    using System;
    using BannerlordTogether.SpNativeBattle;
    using LiteNetLib.Utils;
    public static partial class PacketSerializer
    {
        // Quantization helpers — scale floats to integers for compact wire format.
        private static short QuantizeToShort(float v, float scale)
        {
            // Rounds to the nearest integer and then clamps to the short range instead of
            // wrapping. With scale 20 a coordinate of 2000 gives 40000, which is stored as 32767.
            // That limits positions to about ±1638.35 in steps of 0.05, and velocities at scale
            // 100 to about ±327.67 in steps of 0.01. Math.Round uses banker's rounding for exact
            // halves.
            int q = (int)Math.Round(v * scale);
            if (q < short.MinValue) return short.MinValue;
            if (q > short.MaxValue) return short.MaxValue;
            return (short)q;
        }

        private static float DequantizeFromShort(short q, float scale)
        {
            // Exact inverse of the scaling but not of the rounding. With scale 20, 2469 decodes to
            // 123.45, so an input of 123.456 comes back 0.006 lower.
            return q / scale;
        }

        // 16-bit angle quantization: full precision across 360°.
        // Wire: (ushort)(angle_in_radians / TwoPi * 65535)
        private static ushort AngleToUShort(float angle)
        {
            // In C#, % keeps the sign of the dividend, so negative angles come out negative and
            // are shifted up by 2π. For example, -π/2 becomes 3π/2, which maps to round(49151.25)
            // = 49151.
            double wrapped = angle % (2.0 * Math.PI);
            if (wrapped < 0.0)
            {
                wrapped += 2.0 * Math.PI;
            }
            // The wrapped value lies in [0, 2π), so the product lies in [0, 65535] and fits a
            // ushort. Each step is about 0.0000959 rad. An angle just under 2π rounds to 65535,
            // which decodes to 2π, the same direction as 0.
            return (ushort)Math.Round(wrapped * 65535.0 / (2.0 * Math.PI));
        }

        private static float UShortToAngle(ushort value)
        {
            // Produces angles in [0, 2π], so callers get a non-negative angle even when a negative
            // one was sent. For example, 16384 decodes to about 1.5708, which is π/2.
            return (float)(value * (2.0 * Math.PI) / 65535.0);
        }

        private static void EncodeLookDirection(float lx, float ly, float lz, out ushort yaw, out short pitchQ)
        {
            // Packs a direction into a yaw angle taken from x and y, plus a pitch taken from z.
            // The clamp keeps Asin from returning NaN when a slightly non-unit vector has |z| just
            // over 1. Pitch lies in [-π/2, π/2], so at scale 1000 it stays within ±1571 with 0.001
            // rad steps. The vector's length is not encoded.
            float yawRad = (float)Math.Atan2(ly, lx);
            float pitchRad = (float)Math.Asin(Math.Max(-1f, Math.Min(1f, lz)));
            yaw = AngleToUShort(yawRad);
            pitchQ = QuantizeToShort(pitchRad, 1000f);
        }

        private static void DecodeLookDirection(ushort yaw, short pitchQ, out float lx, out float ly, out float lz)
        {
            float yawRad = UShortToAngle(yaw);
            float pitch = DequantizeFromShort(pitchQ, 1000f);
            // Rebuilds a unit vector from yaw and pitch, whatever the length of the vector that
            // was encoded. For example, yaw 0 and pitch 0 give (1, 0, 0). A zero-length input
            // vector comes back as (1, 0, 0) because Atan2(0, 0) and Asin(0) are both 0.
            float cosP = (float)Math.Cos(pitch);
            lx = (float)Math.Cos(yawRad) * cosP;
            ly = (float)Math.Sin(yawRad) * cosP;
            lz = (float)Math.Sin(pitch);
        }

        // --- SP Native battle packet serializers ---

        public static byte[] SerializeSpNativeBattleAgentSpawn(BattleAgentSpawnPacket p)
        {
            // Null strings are written as "", so the reader always gets non-null strings.
            // BattleId, SpawnContext, HideoutReinforcementAreaIndex and CommandTeamRole come after
            // the equipment block because the reader treats them as optional trailing fields. New
            // optional fields belong at the end.
            var w = CreateWriter(PacketType.SpNativeBattleAgentSpawn);
            w.Put(p.AgentIndex);
            w.Put(p.CharacterStringId ?? "");
            w.Put(p.HeroStringId ?? "");
            w.Put(p.HeroName ?? "");
            w.Put(p.HeroFirstName ?? "");
            w.Put(p.TeamSide);
            w.Put(p.FormationIndex);
            w.Put(p.SpawnPositionX); w.Put(p.SpawnPositionY); w.Put(p.SpawnPositionZ); w.Put(p.SpawnDirection);
            w.Put(p.IsMounted);
            w.Put(p.MountCharacterStringId ?? "");
            w.Put(p.ControllingPlayerId);
            w.Put(p.OwnerPlayerId);
            // Variable-length equipment after owner.
            int eqCount = p.Equipment?.Length ?? 0;
            // The count byte and the loop share the same cap of 12, so the reader's count always
            // matches the number of slots written. With 20 slots, 12 are sent and the other 8 are
            // dropped.
            w.Put((byte)Math.Min(eqCount, 12));
            for (int i = 0; i < eqCount && i < 12; i++)
            {
                var eq = p.Equipment[i];
                w.Put(eq.SlotIndex);
                w.Put(eq.ItemStringId ?? "");
                w.Put(eq.ItemModifierId ?? "");
            }
            w.Put(p.BattleId ?? "");
            w.Put(p.SpawnContext);
            w.Put(p.HideoutReinforcementAreaIndex);
            w.Put(p.CommandTeamRole);
            return w.CopyData();
        }

        public static BattleAgentSpawnPacket DeserializeSpNativeBattleAgentSpawn(byte[] data)
        {
            var r = CreateReader(data);
            var p = new BattleAgentSpawnPacket
            {
                AgentIndex = r.GetUShort(),
                CharacterStringId = r.GetString(),
                HeroStringId = r.GetString(),
                HeroName = r.GetString(),
                HeroFirstName = r.GetString(),
                TeamSide = r.GetByte(),
                FormationIndex = r.GetByte(),
                SpawnPositionX = r.GetFloat(), SpawnPositionY = r.GetFloat(), SpawnPositionZ = r.GetFloat(), SpawnDirection = r.GetFloat(),
                IsMounted = r.GetBool(),
                MountCharacterStringId = r.GetString(),
                ControllingPlayerId = r.GetByte(),
                OwnerPlayerId = r.GetByte(),
            };
            // Variable-length equipment.
            byte eqCount = r.GetByte();
            // The count comes straight from the byte, so this reader accepts up to 255 slots. The
            // cap of 12 only applies when writing.
            p.Equipment = new BattleEquipmentSlot[eqCount];
            for (int i = 0; i < eqCount; i++)
            {
                p.Equipment[i] = new BattleEquipmentSlot
                {
                    SlotIndex = r.GetByte(),
                    ItemStringId = r.GetString(),
                    ItemModifierId = r.GetString(),
                };
            }
            // Each trailing field is read only if bytes remain, so a payload that ends right after
            // the equipment still decodes. The defaults are BattleId "", SpawnContext 0 and area
            // index -1. The area index needs all 4 bytes of its int to be present.
            p.BattleId = r.AvailableBytes > 0 ? r.GetString() : "";
            p.SpawnContext = r.AvailableBytes > 0 ? r.GetByte() : (byte)0;
            p.HideoutReinforcementAreaIndex = r.AvailableBytes >= 4 ? r.GetInt() : -1;
            // When the role byte is absent, the role is derived by
            // TestCommands.TeamRouter.ResolveRelation from the owner and controlling player ids
            // read earlier, with null for its first two arguments.
            p.CommandTeamRole = r.AvailableBytes > 0
                ? r.GetByte()
                : TestCommands.TeamRouter.ResolveRelation(null, null, p.OwnerPlayerId, p.ControllingPlayerId);
            return p;
        }

        public static byte[] SerializeSpNativeBattleAgentState(BattleAgentStateBatchPacket p)
        {
            var w = CreateWriter(PacketType.SpNativeBattleAgentState);
            // The layout is a sequence number, then a ushort entry count, then for each entry its
            // agent index, its mask byte, and only the sections whose mask bits are set, in bit
            // order from 0x01 to 0x20. A null Entries array sends a count of 0.
            w.Put(p.SequenceNumber);
            int entryCount = p.Entries?.Length ?? 0;
            w.Put((ushort)entryCount);
            for (int i = 0; i < entryCount; i++)
            {
                var e = p.Entries[i];
                // A mask of 0 means "send everything", so an entry built without setting FieldMask
                // gets all six sections (0x3F). The effective mask is what goes on the wire, so
                // the reader skips exactly what was left out. A full entry is 35 bytes: 2 index, 1
                // mask, 6 position, 2 angle, 4 velocity, 6 movement, 4 look direction and 10
                // speed/mode.
                byte fm = e.FieldMask == 0 ? (byte)0x3F : e.FieldMask;
                w.Put(e.AgentIndex);
                w.Put(fm);
                if ((fm & 0x01) != 0)
                {
                    // Position uses scale 20, so each axis takes 2 bytes at 0.05-unit resolution
                    // and is clamped to about ±1638.
                    w.Put(QuantizeToShort(e.PositionX, 20f));
                    w.Put(QuantizeToShort(e.PositionY, 20f));
                    w.Put(QuantizeToShort(e.PositionZ, 20f));
                }
                if ((fm & 0x02) != 0)
                {
                    // Look angle is wrapped into [0, 2π) before it is sent.
                    w.Put(AngleToUShort(e.LookAngle));
                }
                if ((fm & 0x04) != 0)
                {
                    // Only horizontal velocity is sent, at scale 100 (0.01 resolution, clamped
                    // near ±327.67).
                    w.Put(QuantizeToShort(e.VelocityX, 100f));
                    w.Put(QuantizeToShort(e.VelocityY, 100f));
                }
                if ((fm & 0x08) != 0)
                {
                    // The reader consumes these as uint, sbyte and sbyte. The Put overload is
                    // picked from each property's declared type, so those types must keep writing
                    // 4, 1 and 1 bytes or every later field shifts.
                    w.Put(e.MovementFlags);
                    w.Put(e.MoveInputX);
                    w.Put(e.MoveInputY);
                }
                if ((fm & 0x10) != 0)
                {
                    // Sends a direction vector in 4 bytes (yaw plus quantized pitch) rather than
                    // 12 bytes for three floats, at the cost of its length.
                    EncodeLookDirection(e.LookDirX, e.LookDirY, e.LookDirZ, out ushort yaw, out short pitchQ);
                    w.Put(yaw);
                    w.Put(pitchQ);
                }
                if ((fm & 0x20) != 0)
                {
                    // MaxSpeed goes out as a full float, and the reader expects a float, two bools
                    // and a uint in this order.
                    w.Put(e.MaxSpeed);
                    w.Put(e.WalkMode);
                    w.Put(e.CrouchMode);
                    w.Put(e.EventControlFlags);
                }
            }
            return w.CopyData();
        }

        public static BattleAgentStateBatchPacket DeserializeSpNativeBattleAgentState(byte[] data)
        {
            var r = CreateReader(data);
            ushort seq = r.GetUShort();
            ushort count = r.GetUShort();
            var entries = new BattleAgentStateEntry[count];
            for (int i = 0; i < count; i++)
            {
                ushort idx = r.GetUShort();
                byte fm = r.GetByte();
                // A field whose section bit is clear stays 0. Consumers must check FieldMask to
                // tell "not sent" from a real zero.
                float px = 0, py = 0, pz = 0, la = 0, vx = 0, vy = 0;
                uint ca = 0; sbyte inX = 0, inY = 0;
                // The raw quantized pitch is kept so it can be stored as LookPitchQ alongside the
                // decoded look vector.
                short pitchQ = 0;
                byte stage = 0;
                // stage, a0, a1 and a1q are never read from the wire in this format. Every entry
                // therefore gets ActionStage 0, Action0Idx -1, Action1Idx -1 and Action1ProgressQ
                // 0.
                short a0 = -1, a1 = -1;
                byte a1q = 0;
                float lx = 0, ly = 0, lz = 0;
                if ((fm & 0x01) != 0)
                {
                    short shortX = r.GetShort();
                    short shortY = r.GetShort();
                    short shortZ = r.GetShort();
                    px = DequantizeFromShort(shortX, 20f);
                    py = DequantizeFromShort(shortY, 20f);
                    pz = DequantizeFromShort(shortZ, 20f);
                }
                if ((fm & 0x02) != 0)
                {
                    ushort angleQ = r.GetUShort();
                    la = UShortToAngle(angleQ);
                }
                if ((fm & 0x04) != 0)
                {
                    short shortVx = r.GetShort();
                    short shortVy = r.GetShort();
                    vx = DequantizeFromShort(shortVx, 100f);
                    vy = DequantizeFromShort(shortVy, 100f);
                }
                if ((fm & 0x08) != 0)
                {
                    ca = r.GetUInt(); inX = r.GetSByte(); inY = r.GetSByte();
                }
                if ((fm & 0x10) != 0)
                {
                    ushort yawQ = r.GetUShort();
                    pitchQ = r.GetShort();
                    DecodeLookDirection(yawQ, pitchQ, out lx, out ly, out lz);
                }
                float ms = 0f;
                bool wm = false, cm = false;
                uint eventControlFlags = 0;
                if ((fm & 0x20) != 0)
                {
                    ms = r.GetFloat();
                    wm = r.GetBool();
                    cm = r.GetBool();
                    eventControlFlags = r.GetUInt();
                }
                // FieldMask is copied through unchanged so that later code knows which of the
                // fields below carry received data.
                entries[i] = new BattleAgentStateEntry
                {
                    AgentIndex = idx,
                    FieldMask = fm,
                    PositionX = px,
                    PositionY = py,
                    PositionZ = pz,
                    LookAngle = la,
                    VelocityX = vx,
                    VelocityY = vy,
                    MovementFlags = ca,
                    MoveInputX = inX,
                    MoveInputY = inY,
                    LookPitchQ = pitchQ,
                    ActionStage = stage,
                    Action0Idx = a0,
                    Action1Idx = a1,
                    Action1ProgressQ = a1q,
                    LookDirX = lx,
                    LookDirY = ly,
                    LookDirZ = lz,
                    MaxSpeed = ms,
                    WalkMode = wm,
                    CrouchMode = cm,
                    EventControlFlags = eventControlFlags,
                };
            }
            return new BattleAgentStateBatchPacket { SequenceNumber = seq, Entries = entries };
        }

        public static byte[] SerializeSpNativeBattleAgentHealth(BattleAgentHealthPacket p)
        {
            var w = CreateWriter(PacketType.SpNativeBattleAgentHealth);
            // Fixed 6-byte body: a ushort agent index, then a float health.
            w.Put(p.AgentIndex);
            w.Put(p.Health);
            return w.CopyData();
        }

        public static BattleAgentHealthPacket DeserializeSpNativeBattleAgentHealth(byte[] data)
        {
            var r = CreateReader(data);
            return new BattleAgentHealthPacket { AgentIndex = r.GetUShort(), Health = r.GetFloat() };
        }

        public static byte[] SerializeSpNativeBattleAgentDeath(BattleAgentDeathPacket p)
        {
            var w = CreateWriter(PacketType.SpNativeBattleAgentDeath);
            // The order is index, affector, state, isKilled, damage, BattleId, then position. The
            // reader treats everything after isKilled as optional, so any new field has to go
            // after the position.
            w.Put(p.AgentIndex); w.Put(p.AffectorAgentIndex); w.Put(p.AgentState); w.Put(p.IsKilled); w.Put(p.FinalBlowDamage);
            w.Put(p.BattleId ?? "");
            w.Put(p.DeathPositionX); w.Put(p.DeathPositionY); w.Put(p.DeathPositionZ);
            return w.CopyData();
        }

        /// <summary>
        /// Backward-compatible with legacy clients that sent 0xC3 with only
        /// AgentIndex(2)+Affector(2)+State(1)+IsKilled(1) and no FinalBlowDamage.
        /// </summary>
        public static BattleAgentDeathPacket DeserializeSpNativeBattleAgentDeath(byte[] data)
        {
            var r = CreateReader(data);
            ushort agentIdx = r.GetUShort();
            ushort affectorIdx = r.GetUShort();
            byte state = r.GetByte();
            bool isKilled = r.GetBool();
            // Optional trailing fields (matches legacy and new formats).
            int finalDamage = data != null && data.Length >= 11 ? r.GetInt() : 0;
            // A payload that ends after the damage int yields an empty BattleId.
            string battleId = r.AvailableBytes > 0 ? r.GetString() : "";
            // Optional death position (appended after battleId).
            bool hasPos = r.AvailableBytes >= 12;
            float posX = hasPos ? r.GetFloat() : 0f;
            float posY = hasPos ? r.GetFloat() : 0f;
            float posZ = hasPos ? r.GetFloat() : 0f;
            return new BattleAgentDeathPacket
            {
                AgentIndex = agentIdx,
                AffectorAgentIndex = affectorIdx,
                AgentState = state,
                IsKilled = isKilled,
                FinalBlowDamage = finalDamage,
                BattleId = battleId,
                HasDeathPosition = hasPos,
                DeathPositionX = posX,
                DeathPositionY = posY,
                DeathPositionZ = posZ,
            };
        }

        public static byte[] SerializeSpNativeBattleClientDamage(BattleClientDamagePacket p)
        {
            var w = CreateWriter(PacketType.SpNativeBattleClientDamage);
            // Fixed layout with no optional fields: three ushorts, a float damage, a byte type and
            // a bool. The reader reads all of them unconditionally.
            w.Put(p.SequenceNumber);
            w.Put(p.AffectorAgentIndex);
            w.Put(p.VictimAgentIndex);
            w.Put(p.Damage);
            w.Put(p.DamageType);
            w.Put(p.LocalFatal);
            return w.CopyData();
        }

        public static BattleClientDamagePacket DeserializeSpNativeBattleClientDamage(byte[] data)
        {
            var r = CreateReader(data);
            return new BattleClientDamagePacket
            {
                SequenceNumber = r.GetUShort(),
                AffectorAgentIndex = r.GetUShort(),
                VictimAgentIndex = r.GetUShort(),
                Damage = r.GetFloat(),
                DamageType = r.GetByte(),
                LocalFatal = r.GetBool(),
            };
        }

        public static byte[] SerializeSpNativeBattlePlayerBlow(BattlePlayerBlowPacket p)
        {
            // BattleId comes first here, unlike the death packet where it trails. All fields are
            // raw, unquantized floats and ints, and the reader has no length checks, so both
            // methods must change together.
            var w = CreateWriter(PacketType.SpNativeBattlePlayerBlow);
            w.Put(p.BattleId ?? "");
            w.Put(p.SequenceNumber);
            w.Put(p.AttackerPlayerId); w.Put(p.VictimPlayerId);
            w.Put(p.AttackerAgentIndex); w.Put(p.VictimAgentIndex);
            w.Put(p.GlobalX); w.Put(p.GlobalY); w.Put(p.GlobalZ);
            w.Put(p.DirectionX); w.Put(p.DirectionY); w.Put(p.DirectionZ);
            w.Put(p.SwingX); w.Put(p.SwingY); w.Put(p.SwingZ);
            w.Put(p.BaseMagnitude);
            w.Put(p.DefenderStunPeriod);
            w.Put(p.BlowFlags);
            w.Put(p.BoneIndex);
            w.Put(p.VictimBodyPart);
            w.Put(p.StrikeType);
            w.Put(p.AttackType);
            w.Put(p.DamageType);
            w.Put(p.InflictedDamage);
            w.Put(p.LocalFatal);
            return w.CopyData();
        }

        public static BattlePlayerBlowPacket DeserializeSpNativeBattlePlayerBlow(byte[] data)
        {
            var r = CreateReader(data);
            return new BattlePlayerBlowPacket
            {
                BattleId = r.GetString(),
                SequenceNumber = r.GetUShort(),
                AttackerPlayerId = r.GetByte(), VictimPlayerId = r.GetByte(),
                AttackerAgentIndex = r.GetUShort(), VictimAgentIndex = r.GetUShort(),
                GlobalX = r.GetFloat(), GlobalY = r.GetFloat(), GlobalZ = r.GetFloat(),
                DirectionX = r.GetFloat(), DirectionY = r.GetFloat(), DirectionZ = r.GetFloat(),
                SwingX = r.GetFloat(), SwingY = r.GetFloat(), SwingZ = r.GetFloat(),
                BaseMagnitude = r.GetFloat(),
                DefenderStunPeriod = r.GetFloat(),
                BlowFlags = r.GetInt(),
                BoneIndex = r.GetSByte(),
                VictimBodyPart = r.GetSByte(),
                StrikeType = r.GetByte(),
                AttackType = r.GetByte(),
                DamageType = r.GetByte(),
                InflictedDamage = r.GetInt(),
                LocalFatal = r.GetBool(),
            };
        }

        public static byte[] SerializeSpNativeBattleControlledAgentBlow(BattleControlledAgentBlowPacket p)
        {
            // Same byte layout as the player-blow packet. Only the PacketType given to
            // CreateWriter differs, which lets receivers tell the two apart.
            var w = CreateWriter(PacketType.SpNativeBattleControlledAgentBlow);
            w.Put(p.BattleId ?? "");
            w.Put(p.SequenceNumber);
            w.Put(p.AttackerPlayerId); w.Put(p.VictimPlayerId);
            w.Put(p.AttackerAgentIndex); w.Put(p.VictimAgentIndex);
            w.Put(p.GlobalX); w.Put(p.GlobalY); w.Put(p.GlobalZ);
            w.Put(p.DirectionX); w.Put(p.DirectionY); w.Put(p.DirectionZ);
            w.Put(p.SwingX); w.Put(p.SwingY); w.Put(p.SwingZ);
            w.Put(p.BaseMagnitude);
            w.Put(p.DefenderStunPeriod);
            w.Put(p.BlowFlags);
            w.Put(p.BoneIndex);
            w.Put(p.VictimBodyPart);
            w.Put(p.StrikeType);
            w.Put(p.AttackType);
            w.Put(p.DamageType);
            w.Put(p.InflictedDamage);
            w.Put(p.LocalFatal);
            return w.CopyData();
        }

        public static BattleControlledAgentBlowPacket DeserializeSpNativeBattleControlledAgentBlow(byte[] data)
        {
            var r = CreateReader(data);
            return new BattleControlledAgentBlowPacket
            {
                BattleId = r.GetString(),
                SequenceNumber = r.GetUShort(),
                AttackerPlayerId = r.GetByte(), VictimPlayerId = r.GetByte(),
                AttackerAgentIndex = r.GetUShort(), VictimAgentIndex = r.GetUShort(),
                GlobalX = r.GetFloat(), GlobalY = r.GetFloat(), GlobalZ = r.GetFloat(),
                DirectionX = r.GetFloat(), DirectionY = r.GetFloat(), DirectionZ = r.GetFloat(),
                SwingX = r.GetFloat(), SwingY = r.GetFloat(), SwingZ = r.GetFloat(),
                BaseMagnitude = r.GetFloat(),
                DefenderStunPeriod = r.GetFloat(),
                BlowFlags = r.GetInt(),
                BoneIndex = r.GetSByte(),
                VictimBodyPart = r.GetSByte(),
                StrikeType = r.GetByte(),
                AttackType = r.GetByte(),
                DamageType = r.GetByte(),
                InflictedDamage = r.GetInt(),
                LocalFatal = r.GetBool(),
            };
        }

        public static byte[] SerializeSpNativeBattlePlayerBlowPresentation(BattlePlayerBlowPresentationPacket p)
        {
            // Matches the blow layout up to DamageType, then ends with SourceDamage in place of
            // InflictedDamage and has no LocalFatal byte.
            var w = CreateWriter(PacketType.SpNativeBattlePlayerBlowPresentation);
            w.Put(p.BattleId ?? "");
            w.Put(p.SequenceNumber);
            w.Put(p.AttackerPlayerId); w.Put(p.VictimPlayerId);
            w.Put(p.AttackerAgentIndex); w.Put(p.VictimAgentIndex);
            w.Put(p.GlobalX); w.Put(p.GlobalY); w.Put(p.GlobalZ);
            w.Put(p.DirectionX); w.Put(p.DirectionY); w.Put(p.DirectionZ);
            w.Put(p.SwingX); w.Put(p.SwingY); w.Put(p.SwingZ);
            w.Put(p.BaseMagnitude);
            w.Put(p.DefenderStunPeriod);
            w.Put(p.BlowFlags);
            w.Put(p.BoneIndex);
            w.Put(p.VictimBodyPart);
            w.Put(p.StrikeType);
            w.Put(p.AttackType);
            w.Put(p.DamageType);
            w.Put(p.SourceDamage);
            return w.CopyData();
        }

        public static BattlePlayerBlowPresentationPacket DeserializeSpNativeBattlePlayerBlowPresentation(byte[] data)
        {
            var r = CreateReader(data);
            return new BattlePlayerBlowPresentationPacket
            {
                BattleId = r.GetString(),
                SequenceNumber = r.GetUShort(),
                AttackerPlayerId = r.GetByte(), VictimPlayerId = r.GetByte(),
                AttackerAgentIndex = r.GetUShort(), VictimAgentIndex = r.GetUShort(),
                GlobalX = r.GetFloat(), GlobalY = r.GetFloat(), GlobalZ = r.GetFloat(),
                DirectionX = r.GetFloat(), DirectionY = r.GetFloat(), DirectionZ = r.GetFloat(),
                SwingX = r.GetFloat(), SwingY = r.GetFloat(), SwingZ = r.GetFloat(),
                BaseMagnitude = r.GetFloat(),
                DefenderStunPeriod = r.GetFloat(),
                BlowFlags = r.GetInt(),
                BoneIndex = r.GetSByte(),
                VictimBodyPart = r.GetSByte(),
                StrikeType = r.GetByte(),
                AttackType = r.GetByte(),
                DamageType = r.GetByte(),
                SourceDamage = r.GetInt(),
            };
        }

        public static byte[] SerializeSpNativeBattleClientPlayerDown(BattleClientPlayerDownPacket p)
        {
            var w = CreateWriter(PacketType.SpNativeBattleClientPlayerDown);
            // Carries the same index, affector, state and kill fields as the start of the death
            // packet, but with a sequence number in front and no trailing optional fields.
            w.Put(p.SequenceNumber);
            w.Put(p.AgentIndex);
            w.Put(p.AffectorAgentIndex);
            w.Put(p.AgentState);
            w.Put(p.IsKilled);
            return w.CopyData();
        }

        public static BattleClientPlayerDownPacket DeserializeSpNativeBattleClientPlayerDown(byte[] data)
        {
            var r = CreateReader(data);
            return new BattleClientPlayerDownPacket
            {
                SequenceNumber = r.GetUShort(),
                AgentIndex = r.GetUShort(),
                AffectorAgentIndex = r.GetUShort(),
                AgentState = r.GetByte(),
                IsKilled = r.GetBool(),
            };
        }

        // --- Missile, mount and equipment packet serializers ---

        public static byte[] SerializeSpNativeBattleMissileSpawn(BattleMissileSpawnPacket p)
        {
            // MissileIndex is an int while the shooter index is a ushort and the weapon index a
            // byte. Position, velocity and the three orientation vectors are sent as full floats
            // with no quantization.
            var w = CreateWriter(PacketType.SpNativeBattleMissileSpawn);
            w.Put(p.MissileIndex); w.Put(p.ShooterAgentIndex); w.Put(p.WeaponIndex);
            w.Put(p.PositionX); w.Put(p.PositionY); w.Put(p.PositionZ);
            w.Put(p.VelocityX); w.Put(p.VelocityY); w.Put(p.VelocityZ);
            w.Put(p.OrientationSx); w.Put(p.OrientationSy); w.Put(p.OrientationSz);
            w.Put(p.OrientationFx); w.Put(p.OrientationFy); w.Put(p.OrientationFz);
            w.Put(p.OrientationUx); w.Put(p.OrientationUy); w.Put(p.OrientationUz);
            w.Put(p.HasRigidBody);
            w.Put(p.IsPrimaryWeaponShot);
            w.Put(p.DamageBonus);
            return w.CopyData();
        }

        public static BattleMissileSpawnPacket DeserializeSpNativeBattleMissileSpawn(byte[] data)
        {
            var r = CreateReader(data);
            return new BattleMissileSpawnPacket
            {
                MissileIndex = r.GetInt(), ShooterAgentIndex = r.GetUShort(), WeaponIndex = r.GetByte(),
                PositionX = r.GetFloat(), PositionY = r.GetFloat(), PositionZ = r.GetFloat(),
                VelocityX = r.GetFloat(), VelocityY = r.GetFloat(), VelocityZ = r.GetFloat(),
                OrientationSx = r.GetFloat(), OrientationSy = r.GetFloat(), OrientationSz = r.GetFloat(),
                OrientationFx = r.GetFloat(), OrientationFy = r.GetFloat(), OrientationFz = r.GetFloat(),
                OrientationUx = r.GetFloat(), OrientationUy = r.GetFloat(), OrientationUz = r.GetFloat(),
                HasRigidBody = r.GetBool(),
                IsPrimaryWeaponShot = r.GetBool(),
                DamageBonus = r.GetFloat(),
            };
        }

        public static byte[] SerializeSpNativeBattleAgentDismount(BattleAgentDismountPacket p)
        {
            var w = CreateWriter(PacketType.SpNativeBattleAgentDismount);
            // Dismount and mount share this layout. LookAngle is sent here as a raw float, not in
            // the 16-bit form used by the state batch.
            w.Put(p.AgentIndex);
            w.Put(p.AgentX); w.Put(p.AgentY); w.Put(p.AgentZ); w.Put(p.LookAngle);
            w.Put(p.MountX); w.Put(p.MountY); w.Put(p.MountZ);
            return w.CopyData();
        }

        public static BattleAgentDismountPacket DeserializeSpNativeBattleAgentDismount(byte[] data)
        {
            var r = CreateReader(data);
            return new BattleAgentDismountPacket
            {
                AgentIndex = r.GetUShort(),
                AgentX = r.GetFloat(), AgentY = r.GetFloat(), AgentZ = r.GetFloat(), LookAngle = r.GetFloat(),
                MountX = r.GetFloat(), MountY = r.GetFloat(), MountZ = r.GetFloat(),
            };
        }

        public static byte[] SerializeSpNativeBattleAgentMount(BattleAgentMountPacket p)
        {
            var w = CreateWriter(PacketType.SpNativeBattleAgentMount);
            w.Put(p.AgentIndex);
            w.Put(p.AgentX); w.Put(p.AgentY); w.Put(p.AgentZ); w.Put(p.LookAngle);
            w.Put(p.MountX); w.Put(p.MountY); w.Put(p.MountZ);
            return w.CopyData();
        }

        public static BattleAgentMountPacket DeserializeSpNativeBattleAgentMount(byte[] data)
        {
            var r = CreateReader(data);
            return new BattleAgentMountPacket
            {
                AgentIndex = r.GetUShort(),
                AgentX = r.GetFloat(), AgentY = r.GetFloat(), AgentZ = r.GetFloat(), LookAngle = r.GetFloat(),
                MountX = r.GetFloat(), MountY = r.GetFloat(), MountZ = r.GetFloat(),
            };
        }

        public static byte[] SerializeSpNativeBattleAgentWielded(BattleAgentWieldedPacket p)
        {
            var w = CreateWriter(PacketType.SpNativeBattleAgentWielded);
            // Five fields in a fixed order: ushort agent index, byte slot, two bools, then a byte
            // usage index.
            w.Put(p.AgentIndex); w.Put(p.SlotIndex); w.Put(p.IsOffHand); w.Put(p.IsInstant); w.Put(p.UsageIndex);
            return w.CopyData();
        }

        public static BattleAgentWieldedPacket DeserializeSpNativeBattleAgentWielded(byte[] data)
        {
            var r = CreateReader(data);
            return new BattleAgentWieldedPacket
            {
                AgentIndex = r.GetUShort(), SlotIndex = r.GetByte(), IsOffHand = r.GetBool(), IsInstant = r.GetBool(), UsageIndex = r.GetByte(),
            };
        }

        public static byte[] SerializeSpNativeBattleAgentEquipmentRemoved(BattleAgentEquipmentRemovedPacket p)
        {
            var w = CreateWriter(PacketType.SpNativeBattleAgentEquipmentRemoved);
            // Identifies the removed item only by agent index and slot byte.
            w.Put(p.AgentIndex);
            w.Put(p.SlotIndex);
            return w.CopyData();
        }

        public static BattleAgentEquipmentRemovedPacket DeserializeSpNativeBattleAgentEquipmentRemoved(byte[] data)
        {
            var r = CreateReader(data);
            return new BattleAgentEquipmentRemovedPacket
            {
                AgentIndex = r.GetUShort(),
                SlotIndex = r.GetByte(),
            };
        }

        public static byte[] SerializeSpNativeBattlePlayerEquipmentState(BattlePlayerEquipmentStatePacket p)
        {
            var w = CreateWriter(PacketType.SpNativeBattlePlayerEquipmentState);
            w.Put(p.SequenceNumber);
            // Same slot encoding as the spawn packet but capped at 255 instead of 12. With 300
            // slots, the count byte is 255 and the loop stops at the same point.
            w.Put(p.PlayerId);
            w.Put(p.AgentIndex);
            int eqCount = p.Equipment?.Length ?? 0;
            w.Put((byte)Math.Min(eqCount, byte.MaxValue));
            for (int i = 0; i < eqCount && i < byte.MaxValue; i++)
            {
                var eq = p.Equipment[i];
                w.Put(eq.SlotIndex);
                w.Put(eq.ItemStringId ?? "");
                w.Put(eq.ItemModifierId ?? "");
            }
            w.Put(p.WieldedMainSlot);
            w.Put(p.WieldedOffSlot);
            w.Put(p.WieldedMainUsageIndex);
            return w.CopyData();
        }

        public static BattlePlayerEquipmentStatePacket DeserializeSpNativeBattlePlayerEquipmentState(byte[] data)
        {
            var r = CreateReader(data);
            var p = new BattlePlayerEquipmentStatePacket
            {
                SequenceNumber = r.GetUShort(),
                PlayerId = r.GetByte(),
                AgentIndex = r.GetUShort(),
            };
            // There is no cap or length check here, so a count byte larger than the number of
            // slots present makes the reads below run past the written data.
            int eqCount = r.GetByte();
            p.Equipment = new BattleEquipmentSlot[eqCount];
            for (int i = 0; i < eqCount; i++)
            {
                p.Equipment[i] = new BattleEquipmentSlot
                {
                    SlotIndex = r.GetByte(),
                    ItemStringId = r.GetString(),
                    ItemModifierId = r.GetString(),
                };
            }
            // The wielded fields are read as signed bytes, so the properties written by the
            // serializer must also be one byte each for the stream to stay aligned.
            p.WieldedMainSlot = r.GetSByte();
            p.WieldedOffSlot = r.GetSByte();
            p.WieldedMainUsageIndex = r.GetSByte();
            return p;
        }

        public static byte[] SerializeSpNativeBattlePlayerCombatState(BattlePlayerCombatStatePacket p)
        {
            // Writes every field every time with full-precision floats, with no field mask or
            // quantization, so the size is fixed apart from what the property types contribute.
            // Anything that reads this packet has to follow this exact order.
            var w = CreateWriter(PacketType.SpNativeBattlePlayerCombatState);
            w.Put(p.SequenceNumber);
            w.Put(p.PlayerId);
            w.Put(p.AgentIndex);
            w.Put(p.PresentationFlags);
            w.Put(p.PositionX); w.Put(p.PositionY); w.Put(p.PositionZ);
            w.Put(p.BodyFacingAngle);
            w.Put(p.VelocityX); w.Put(p.VelocityY);
            w.Put(p.MountPositionX); w.Put(p.MountPositionY); w.Put(p.MountPositionZ);
            w.Put(p.MountBodyFacingAngle);
            w.Put(p.MountVelocityX); w.Put(p.MountVelocityY);
            w.Put(p.MovementFlags);
            w.Put(p.MoveInputX); w.Put(p.MoveInputY);
            w.Put(p.LookDirX); w.Put(p.LookDirY); w.Put(p.LookDirZ);
            w.Put(p.Action0Index);
            w.Put(p.Action1Index);
            w.Put(p.Action0ProgressQ);
            w.Put(p.Action1ProgressQ);
            w.Put(p.GuardDirection);
            w.Put(p.WieldedMainSlot);
            w.Put(p.WieldedOffSlot);
            w.Put(p.WieldedMainUsageIndex);
            w.Put(p.RangedWeaponSlot);
            w.Put(p.RangedReloadPhase);
            w.Put(p.RangedAmmoSlot);
            w.Put(p.RangedAmmoCount);
            w.Put(p.CrouchMode);
            return w.CopyData();
        }
    }
}
