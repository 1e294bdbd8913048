/*
 * Converts the single-player native battle packets to and from LiteNetLib byte payloads, mostly as
 * matching Serialize/Deserialize pairs. A serializer gets a writer from CreateWriter for its
 * PacketType, appends fields with Put in a fixed order and returns CopyData. The matching
 * deserializer reads the same fields in the same order and widths from CreateReader, so the two
 * sides of a pair must change together. Null strings are written as empty strings and come back as
 * empty, not null. Lists go out as a count followed by their entries. A few trailing fields are
 * optional: the reader checks AvailableBytes and uses a default when the payload ends early.
 */
using System.IO;
using BannerlordTogether.SpNativeBattle;
using LiteNetLib.Utils;

namespace BannerlordTogether.Network
{
    public static partial class PacketSerializer
    {
        /// <summary>
        /// Reads the fields in this order: sequence number, player id and agent index, presentation
        /// flags, then the agent's pose, the mount's pose, movement flags and input, look
        /// direction, two action channels with their quantized progress, wielded slots, and ranged
        /// weapon and ammo state. Each Get call's width must match what the sender wrote; MoveInput
        /// and the slot fields are single signed bytes and the reload and ammo counts are 16-bit,
        /// so one wrong width shifts every later field.
        /// </summary>
        public static BattlePlayerCombatStatePacket DeserializeSpNativeBattlePlayerCombatState(byte[] data)
        {
            NetDataReader r = CreateReader(data);
            // CrouchMode is the one optional field. Because && short-circuits, GetBool is called
            // only when bytes remain, so a payload that ends after RangedAmmoCount decodes with
            // CrouchMode false rather than reading past the end.
            return new BattlePlayerCombatStatePacket
            {
                SequenceNumber = r.GetUShort(),
                PlayerId = r.GetByte(),
                AgentIndex = r.GetUShort(),
                PresentationFlags = r.GetByte(),
                PositionX = r.GetFloat(), PositionY = r.GetFloat(), PositionZ = r.GetFloat(),
                BodyFacingAngle = r.GetFloat(), VelocityX = r.GetFloat(), VelocityY = r.GetFloat(),
                MountPositionX = r.GetFloat(), MountPositionY = r.GetFloat(), MountPositionZ = r.GetFloat(),
                MountBodyFacingAngle = r.GetFloat(), MountVelocityX = r.GetFloat(), MountVelocityY = r.GetFloat(),
                MovementFlags = r.GetUInt(), MoveInputX = r.GetSByte(), MoveInputY = r.GetSByte(),
                LookDirX = r.GetFloat(), LookDirY = r.GetFloat(), LookDirZ = r.GetFloat(),
                Action0Index = r.GetInt(), Action1Index = r.GetInt(),
                Action0ProgressQ = r.GetUShort(), Action1ProgressQ = r.GetUShort(),
                GuardDirection = r.GetSByte(), WieldedMainSlot = r.GetSByte(), WieldedOffSlot = r.GetSByte(),
                WieldedMainUsageIndex = r.GetSByte(),
                RangedWeaponSlot = r.GetSByte(), RangedReloadPhase = r.GetShort(),
                RangedAmmoSlot = r.GetSByte(), RangedAmmoCount = r.GetShort(),
                CrouchMode = r.AvailableBytes > 0 && r.GetBool(),
            };
        }

        /// <summary>
        /// The payload is the battle id followed by the ready flag; a null BattleId is sent as an
        /// empty string.
        /// </summary>
        public static byte[] SerializeSpNativeBattleDeploymentReady(BattleDeploymentReadyPacket p)
        {
            NetDataWriter w = CreateWriter(PacketType.SpNativeBattleDeploymentReady);
            w.Put(p.BattleId ?? "");
            w.Put(p.IsReady);
            return w.CopyData();
        }

        /// <summary>
        /// Reads back in write order: id, then flag. A sender's null id arrives here as an empty
        /// string, not null.
        /// </summary>
        public static BattleDeploymentReadyPacket DeserializeSpNativeBattleDeploymentReady(byte[] data)
        {
            NetDataReader r = CreateReader(data);
            return new BattleDeploymentReadyPacket
            {
                BattleId = r.GetString(),
                IsReady = r.GetBool(),
            };
        }

        /// <summary>
        /// Carries only the battle id, so the packet type itself is the signal and the id says
        /// which battle it applies to.
        /// </summary>
        public static byte[] SerializeSpNativeBattleDeploymentStart(BattleDeploymentStartPacket p)
        {
            NetDataWriter w = CreateWriter(PacketType.SpNativeBattleDeploymentStart);
            w.Put(p.BattleId ?? "");
            return w.CopyData();
        }

        public static BattleDeploymentStartPacket DeserializeSpNativeBattleDeploymentStart(byte[] data)
        {
            NetDataReader r = CreateReader(data);
            return new BattleDeploymentStartPacket
            {
                BattleId = r.GetString(),
            };
        }

        /// <summary>
        /// The reader takes State with GetByte, so State's declared type must pick a one-byte Put
        /// overload; a wider type would shift nothing here but would leave unread bytes in the
        /// payload.
        /// </summary>
        public static byte[] SerializeSpNativeBattlePeerLoadState(BattlePeerLoadStatePacket p)
        {
            NetDataWriter w = CreateWriter(PacketType.SpNativeBattlePeerLoadState);
            w.Put(p.BattleId ?? "");
            w.Put(p.State);
            return w.CopyData();
        }

        public static BattlePeerLoadStatePacket DeserializeSpNativeBattlePeerLoadState(byte[] data)
        {
            NetDataReader r = CreateReader(data);
            return new BattlePeerLoadStatePacket
            {
                BattleId = r.GetString(),
                State = r.GetByte(),
            };
        }

        /// <summary>
        /// Written in the order battle id, sequence number, agent index, spectator peer id, display
        /// name, active flag. Both strings fall back to empty when null, so the reader always finds
        /// a string at each position.
        /// </summary>
        public static byte[] SerializeSpNativeBattleSpectatorControlLabel(BattleSpectatorControlLabelPacket p)
        {
            NetDataWriter w = CreateWriter(PacketType.SpNativeBattleSpectatorControlLabel);
            w.Put(p.BattleId ?? "");
            w.Put(p.SequenceNumber);
            w.Put(p.AgentIndex);
            w.Put(p.SpectatorPeerId);
            w.Put(p.DisplayName ?? "");
            w.Put(p.IsActive);
            return w.CopyData();
        }

        /// <summary>
        /// The spectator peer id is read as a 32-bit int and the agent index as 16-bit, matching
        /// the field types the serializer writes.
        /// </summary>
        public static BattleSpectatorControlLabelPacket DeserializeSpNativeBattleSpectatorControlLabel(byte[] data)
        {
            NetDataReader r = CreateReader(data);
            return new BattleSpectatorControlLabelPacket
            {
                BattleId = r.GetString(),
                SequenceNumber = r.GetUShort(),
                AgentIndex = r.GetUShort(),
                SpectatorPeerId = r.GetInt(),
                DisplayName = r.GetString(),
                IsActive = r.GetBool(),
            };
        }

        /// <summary>
        /// The last two fields, CommandTeamRole and MessageKind, come after the three role
        /// booleans. The deserializer treats both as optional, so they must stay at the end of the
        /// payload.
        /// </summary>
        public static byte[] SerializeSpNativeBattleCommandAssignment(BattleCommandAssignmentPacket p)
        {
            NetDataWriter w = CreateWriter(PacketType.SpNativeBattleCommandAssignment);
            w.Put(p.BattleId ?? "");
            w.Put(p.PlayerId);
            w.Put(p.Side);
            w.Put(p.AllowedFormationMask);
            w.Put(p.IsArmyCommandMode);
            w.Put(p.IsPlayerGeneral);
            w.Put(p.IsPlayerSergeant);
            w.Put(p.CommandTeamRole);
            w.Put(p.MessageKind);
            return w.CopyData();
        }

        public static BattleCommandAssignmentPacket DeserializeSpNativeBattleCommandAssignment(byte[] data)
        {
            NetDataReader r = CreateReader(data);
            var p = new BattleCommandAssignmentPacket
            {
                BattleId = r.GetString(),
                PlayerId = r.GetByte(),
                Side = r.GetByte(),
                AllowedFormationMask = r.GetUShort(),
                IsArmyCommandMode = r.GetBool(),
                IsPlayerGeneral = r.GetBool(),
                IsPlayerSergeant = r.GetBool(),
            };
            // Each trailing byte is read only if bytes remain, otherwise it is 0. For example, a
            // payload ending after IsPlayerSergeant gives role 0 and kind 0. With one extra byte,
            // the role comes from the wire and the kind is 0. The role must be read before the
            // kind for this to hold.
            p.CommandTeamRole = r.AvailableBytes > 0 ? r.GetByte() : (byte)0;
            p.MessageKind = r.AvailableBytes > 0 ? r.GetByte() : (byte)0;
            return p;
        }

        /// <summary>
        /// The frame is an origin plus three rotation axes (s, f, u), each as x, y, z, for twelve
        /// floats. All twelve are written even when HasFrame is false, so apart from the three
        /// strings the payload has a fixed size and the reader never branches on HasFrame.
        /// </summary>
        public static byte[] SerializeSpNativeBattleSiegeLadderState(BattleSiegeLadderStatePacket p)
        {
            NetDataWriter w = CreateWriter(PacketType.SpNativeBattleSiegeLadderState);
            w.Put(p.BattleId ?? "");
            w.Put(p.SceneName ?? "");
            w.Put(p.SequenceNumber);
            w.Put(p.MissionObjectId);
            w.Put(p.CreatedAtRuntime);
            w.Put(p.State);
            w.Put(p.InitialState);
            w.Put(p.AnimationState);
            w.Put(p.FallAngularSpeed);
            w.Put(p.HasFrame);
            w.Put(p.FrameOriginX);
            w.Put(p.FrameOriginY);
            w.Put(p.FrameOriginZ);
            w.Put(p.FrameRotationSx);
            w.Put(p.FrameRotationSy);
            w.Put(p.FrameRotationSz);
            w.Put(p.FrameRotationFx);
            w.Put(p.FrameRotationFy);
            w.Put(p.FrameRotationFz);
            w.Put(p.FrameRotationUx);
            w.Put(p.FrameRotationUy);
            w.Put(p.FrameRotationUz);
            w.Put(p.AnimationIndex);
            w.Put(p.AnimationProgress);
            w.Put(p.Reason ?? "");
            return w.CopyData();
        }

        /// <summary>
        /// Reads the ladder fields in write order. State, InitialState and AnimationState are
        /// single bytes, and AnimationIndex is a 32-bit int followed by its float progress.
        /// </summary>
        public static BattleSiegeLadderStatePacket DeserializeSpNativeBattleSiegeLadderState(byte[] data)
        {
            NetDataReader r = CreateReader(data);
            return new BattleSiegeLadderStatePacket
            {
                BattleId = r.GetString(),
                SceneName = r.GetString(),
                SequenceNumber = r.GetUShort(),
                MissionObjectId = r.GetInt(),
                CreatedAtRuntime = r.GetBool(),
                State = r.GetByte(),
                InitialState = r.GetByte(),
                AnimationState = r.GetByte(),
                FallAngularSpeed = r.GetFloat(),
                HasFrame = r.GetBool(),
                FrameOriginX = r.GetFloat(),
                FrameOriginY = r.GetFloat(),
                FrameOriginZ = r.GetFloat(),
                FrameRotationSx = r.GetFloat(),
                FrameRotationSy = r.GetFloat(),
                FrameRotationSz = r.GetFloat(),
                FrameRotationFx = r.GetFloat(),
                FrameRotationFy = r.GetFloat(),
                FrameRotationFz = r.GetFloat(),
                FrameRotationUx = r.GetFloat(),
                FrameRotationUy = r.GetFloat(),
                FrameRotationUz = r.GetFloat(),
                AnimationIndex = r.GetInt(),
                AnimationProgress = r.GetFloat(),
                Reason = r.GetString(),
            };
        }

        /// <summary>
        /// Uses the same id, scene and frame layout as the ladder packet, plus object kind, force
        /// object id, two general-purpose flags, hit points, distance, ammo, projectile index and
        /// aim values. State is read back as a 32-bit int, unlike the byte State of the ladder
        /// packet, so State's type here must select the int overload of Put.
        /// </summary>
        public static byte[] SerializeSpNativeBattleSiegeObjectState(BattleSiegeObjectStatePacket p)
        {
            NetDataWriter w = CreateWriter(PacketType.SpNativeBattleSiegeObjectState);
            w.Put(p.BattleId ?? "");
            w.Put(p.SceneName ?? "");
            w.Put(p.SequenceNumber);
            w.Put(p.MissionObjectId);
            w.Put(p.CreatedAtRuntime);
            w.Put(p.ObjectKind);
            w.Put(p.State);
            w.Put(p.ForceMissionObjectId);
            w.Put(p.Bool1);
            w.Put(p.Bool2);
            w.Put(p.HitPoint);
            w.Put(p.MaxHitPoint);
            w.Put(p.Distance);
            w.Put(p.FallAngularSpeed);
            w.Put(p.AmmoCount);
            w.Put(p.ProjectileIndex);
            w.Put(p.TargetDirection);
            w.Put(p.TargetReleaseAngle);
            w.Put(p.HasFrame);
            w.Put(p.FrameOriginX);
            w.Put(p.FrameOriginY);
            w.Put(p.FrameOriginZ);
            w.Put(p.FrameRotationSx);
            w.Put(p.FrameRotationSy);
            w.Put(p.FrameRotationSz);
            w.Put(p.FrameRotationFx);
            w.Put(p.FrameRotationFy);
            w.Put(p.FrameRotationFz);
            w.Put(p.FrameRotationUx);
            w.Put(p.FrameRotationUy);
            w.Put(p.FrameRotationUz);
            w.Put(p.Reason ?? "");
            return w.CopyData();
        }

        /// <summary>
        /// Mirrors the serializer field by field. The frame floats are read unconditionally, just
        /// as they are always written.
        /// </summary>
        public static BattleSiegeObjectStatePacket DeserializeSpNativeBattleSiegeObjectState(byte[] data)
        {
            NetDataReader r = CreateReader(data);
            return new BattleSiegeObjectStatePacket
            {
                BattleId = r.GetString(),
                SceneName = r.GetString(),
                SequenceNumber = r.GetUShort(),
                MissionObjectId = r.GetInt(),
                CreatedAtRuntime = r.GetBool(),
                ObjectKind = r.GetByte(),
                State = r.GetInt(),
                ForceMissionObjectId = r.GetInt(),
                Bool1 = r.GetBool(),
                Bool2 = r.GetBool(),
                HitPoint = r.GetFloat(),
                MaxHitPoint = r.GetFloat(),
                Distance = r.GetFloat(),
                FallAngularSpeed = r.GetFloat(),
                AmmoCount = r.GetInt(),
                ProjectileIndex = r.GetInt(),
                TargetDirection = r.GetFloat(),
                TargetReleaseAngle = r.GetFloat(),
                HasFrame = r.GetBool(),
                FrameOriginX = r.GetFloat(),
                FrameOriginY = r.GetFloat(),
                FrameOriginZ = r.GetFloat(),
                FrameRotationSx = r.GetFloat(),
                FrameRotationSy = r.GetFloat(),
                FrameRotationSz = r.GetFloat(),
                FrameRotationFx = r.GetFloat(),
                FrameRotationFy = r.GetFloat(),
                FrameRotationFz = r.GetFloat(),
                FrameRotationUx = r.GetFloat(),
                FrameRotationUy = r.GetFloat(),
                FrameRotationUz = r.GetFloat(),
                Reason = r.GetString(),
            };
        }

        /// <summary>
        /// Unlike most lists in this file, the slot count goes out as a 32-bit int rather than a
        /// ushort. Each slot is three bytes, two strings, two object-id/created-at-runtime pairs
        /// and a three-float point.
        /// </summary>
        public static byte[] SerializeSpNativeBattleSiegeDeploymentState(BattleSiegeDeploymentStatePacket p)
        {
            NetDataWriter w = CreateWriter(PacketType.SpNativeBattleSiegeDeploymentState);
            w.Put(p.BattleId ?? "");
            w.Put(p.SceneName ?? "");
            w.Put(p.SequenceNumber);
            // When Slots is null the count is 0 and the loop writes nothing, so the reader
            // produces an empty array rather than null.
            int n = p.Slots?.Length ?? 0;
            w.Put(n);
            for (int i = 0; i < n; i++)
            {
                SiegeDeploymentSlotEntry e = p.Slots[i];
                w.Put(e.BattleSide);
                w.Put(e.DeploymentPointType);
                w.Put(e.WeaponSide);
                w.Put(e.WeaponTypeName ?? "");
                w.Put(e.SiegeEngineTypeId ?? "");
                w.Put(e.DeploymentPointMissionObjectId);
                w.Put(e.DeploymentPointCreatedAtRuntime);
                w.Put(e.DeployedWeaponMissionObjectId);
                w.Put(e.DeployedWeaponCreatedAtRuntime);
                w.Put(e.DeploymentPointX);
                w.Put(e.DeploymentPointY);
                w.Put(e.DeploymentPointZ);
            }
            w.Put(p.Reason ?? "");
            return w.CopyData();
        }

        /// <summary>
        /// The header is battle id, scene name and sequence number, followed by the int slot count,
        /// the slots, and a trailing reason string.
        /// </summary>
        public static BattleSiegeDeploymentStatePacket DeserializeSpNativeBattleSiegeDeploymentState(byte[] data)
        {
            NetDataReader r = CreateReader(data);
            var p = new BattleSiegeDeploymentStatePacket
            {
                BattleId = r.GetString(),
                SceneName = r.GetString(),
                SequenceNumber = r.GetUShort(),
            };
            // The count is checked before the array is allocated. For example, n = 1000 with only
            // 40 bytes left throws InvalidDataException, and so does any negative n, instead of
            // allocating a large or invalid array.
            int n = r.GetInt();
            // Every slot occupies at least one byte on the wire.
            if (n < 0 || n > r.AvailableBytes)
                throw new InvalidDataException("Siege deployment slot count out of range: " + n);
            // Slots are filled in place, so a read failure partway through leaves no half-built
            // packet returned to the caller.
            p.Slots = new SiegeDeploymentSlotEntry[n];
            for (int i = 0; i < n; i++)
            {
                p.Slots[i] = new SiegeDeploymentSlotEntry
                {
                    BattleSide = r.GetByte(),
                    DeploymentPointType = r.GetByte(),
                    WeaponSide = r.GetByte(),
                    WeaponTypeName = r.GetString(),
                    SiegeEngineTypeId = r.GetString(),
                    DeploymentPointMissionObjectId = r.GetInt(),
                    DeploymentPointCreatedAtRuntime = r.GetBool(),
                    DeployedWeaponMissionObjectId = r.GetInt(),
                    DeployedWeaponCreatedAtRuntime = r.GetBool(),
                    DeploymentPointX = r.GetFloat(),
                    DeploymentPointY = r.GetFloat(),
                    DeploymentPointZ = r.GetFloat(),
                };
            }
            // Reason sits after the slot list, so it lines up only if every slot above consumed
            // exactly the bytes its sender wrote.
            p.Reason = r.GetString();
            return p;
        }

        /// <summary>
        /// The payload is the source object, shooter agent and missile item id, then position,
        /// direction, a three-axis orientation (nine floats), base and current speed, and a
        /// rigid-body flag. Reason is written last.
        /// </summary>
        public static byte[] SerializeSpNativeBattleSiegeProjectileSpawn(BattleSiegeProjectileSpawnPacket p)
        {
            NetDataWriter w = CreateWriter(PacketType.SpNativeBattleSiegeProjectileSpawn);
            w.Put(p.BattleId ?? "");
            w.Put(p.SceneName ?? "");
            w.Put(p.SequenceNumber);
            w.Put(p.SourceMissionObjectId);
            w.Put(p.SourceCreatedAtRuntime);
            w.Put(p.ShooterAgentIndex);
            w.Put(p.MissileItemStringId ?? "");
            w.Put(p.PositionX);
            w.Put(p.PositionY);
            w.Put(p.PositionZ);
            w.Put(p.DirectionX);
            w.Put(p.DirectionY);
            w.Put(p.DirectionZ);
            w.Put(p.OrientationSx);
            w.Put(p.OrientationSy);
            w.Put(p.OrientationSz);
            w.Put(p.OrientationFx);
            w.Put(p.OrientationFy);
            w.Put(p.OrientationFz);
            w.Put(p.OrientationUx);
            w.Put(p.OrientationUy);
            w.Put(p.OrientationUz);
            w.Put(p.BaseSpeed);
            w.Put(p.Speed);
            w.Put(p.AddRigidBody);
            w.Put(p.Reason ?? "");
            return w.CopyData();
        }

        /// <summary>
        /// Reads the projectile fields in write order. The shooter agent index is 16-bit, and the
        /// source object id is a 32-bit int followed by its runtime-created flag.
        /// </summary>
        public static BattleSiegeProjectileSpawnPacket DeserializeSpNativeBattleSiegeProjectileSpawn(byte[] data)
        {
            NetDataReader r = CreateReader(data);
            return new BattleSiegeProjectileSpawnPacket
            {
                BattleId = r.GetString(),
                SceneName = r.GetString(),
                SequenceNumber = r.GetUShort(),
                SourceMissionObjectId = r.GetInt(),
                SourceCreatedAtRuntime = r.GetBool(),
                ShooterAgentIndex = r.GetUShort(),
                MissileItemStringId = r.GetString(),
                PositionX = r.GetFloat(),
                PositionY = r.GetFloat(),
                PositionZ = r.GetFloat(),
                DirectionX = r.GetFloat(),
                DirectionY = r.GetFloat(),
                DirectionZ = r.GetFloat(),
                OrientationSx = r.GetFloat(),
                OrientationSy = r.GetFloat(),
                OrientationSz = r.GetFloat(),
                OrientationFx = r.GetFloat(),
                OrientationFy = r.GetFloat(),
                OrientationFz = r.GetFloat(),
                OrientationUx = r.GetFloat(),
                OrientationUy = r.GetFloat(),
                OrientationUz = r.GetFloat(),
                BaseSpeed = r.GetFloat(),
                Speed = r.GetFloat(),
                AddRigidBody = r.GetBool(),
                Reason = r.GetString(),
            };
        }

        /// <summary>
        /// A single event is sent as a one-element batch, so single and batch senders produce the
        /// same wire format and either deserializer can read it.
        /// </summary>
        public static byte[] SerializeSpNativeBattleAgentEvent(BattleAgentEventPacket p)
        {
            return SerializeSpNativeBattleAgentEventBatch(new[] { p });
        }

        /// <summary>
        /// The count goes out as a ushort, followed by each entry's agent index and event flags.
        /// </summary>
        public static byte[] SerializeSpNativeBattleAgentEventBatch(
            BattleAgentEventPacket[] entries)
        {
            NetDataWriter w = CreateWriter(PacketType.SpNativeBattleAgentEvent);
            // A null array counts as zero entries, so the payload is just the type header written
            // by CreateWriter and a zero count.
            int n = entries != null ? entries.Length : 0;
            w.Put((ushort)n);
            for (int i = 0; i < n; i++)
            {
                w.Put(entries[i].AgentIndex);
                w.Put(entries[i].EventFlags);
            }
            return w.CopyData();
        }

        /// <summary>
        /// Returns the first entry of the batch. If the count was 0 it returns the default value,
        /// so the caller cannot tell an empty batch from an entry whose fields are all zero.
        /// </summary>
        public static BattleAgentEventPacket DeserializeSpNativeBattleAgentEvent(byte[] data)
        {
            BattleAgentEventPacket[] a = DeserializeSpNativeBattleAgentEventBatch(data);
            return a.Length > 0 ? a[0] : default(BattleAgentEventPacket);
        }

        /// <summary>
        /// Allocates as many entries as the ushort count says, at most 65535, then reads index and
        /// flags for each in order.
        /// </summary>
        public static BattleAgentEventPacket[] DeserializeSpNativeBattleAgentEventBatch(byte[] data)
        {
            NetDataReader r = CreateReader(data);
            ushort count = r.GetUShort();
            var arr = new BattleAgentEventPacket[count];
            for (int i = 0; i < count; i++)
            {
                arr[i] = new BattleAgentEventPacket
                {
                    AgentIndex = r.GetUShort(),
                    EventFlags = r.GetUInt(),
                };
            }
            return arr;
        }

        /// <summary>
        /// The payload is the sequence number, a ushort count, then pairs of agent index and target
        /// agent index. A null Entries array sends a count of 0.
        /// </summary>
        public static byte[] SerializeSpNativeBattleAgentTarget(BattleAgentTargetPacket p)
        {
            NetDataWriter w = CreateWriter(PacketType.SpNativeBattleAgentTarget);
            w.Put(p.SequenceNumber);
            int n = p.Entries?.Length ?? 0;
            w.Put((ushort)n);
            for (int i = 0; i < n; i++)
            {
                w.Put(p.Entries[i].AgentIndex);
                w.Put(p.Entries[i].TargetAgentIndex);
            }
            return w.CopyData();
        }

        /// <summary>
        /// The sequence number comes before the count, so both are read before the entry array is
        /// sized.
        /// </summary>
        public static BattleAgentTargetPacket DeserializeSpNativeBattleAgentTarget(byte[] data)
        {
            NetDataReader r = CreateReader(data);
            ushort seq = r.GetUShort();
            ushort n = r.GetUShort();
            var entries = new BattleAgentTargetEntry[n];
            for (int i = 0; i < n; i++)
            {
                entries[i] = new BattleAgentTargetEntry
                {
                    AgentIndex = r.GetUShort(),
                    TargetAgentIndex = r.GetUShort(),
                };
            }
            return new BattleAgentTargetPacket { SequenceNumber = seq, Entries = entries };
        }

        /// <summary>
        /// Each entry sends the agent, whether it has a mount, the mount index, the agent position
        /// and look angle, and the mount position. The mount fields are written even when HasMount
        /// is false, so every entry has the same size.
        /// </summary>
        public static byte[] SerializeSpNativeBattleAgentMountTopology(BattleAgentMountTopologyPacket p)
        {
            NetDataWriter w = CreateWriter(PacketType.SpNativeBattleAgentMountTopology);
            w.Put(p.SequenceNumber);
            int n = p.Entries?.Length ?? 0;
            w.Put((ushort)n);
            for (int i = 0; i < n; i++)
            {
                BattleAgentMountTopologyEntry e = p.Entries[i];
                w.Put(e.AgentIndex);
                w.Put(e.HasMount);
                w.Put(e.MountAgentIndex);
                w.Put(e.AgentX);
                w.Put(e.AgentY);
                w.Put(e.AgentZ);
                w.Put(e.LookAngle);
                w.Put(e.MountX);
                w.Put(e.MountY);
                w.Put(e.MountZ);
            }
            return w.CopyData();
        }

        /// <summary>
        /// Reads entries one after another, each with the same fixed layout the serializer writes.
        /// The count comes after the sequence number and is read as a ushort.
        /// </summary>
        public static BattleAgentMountTopologyPacket DeserializeSpNativeBattleAgentMountTopology(byte[] data)
        {
            NetDataReader r = CreateReader(data);
            ushort seq = r.GetUShort();
            ushort n = r.GetUShort();
            var entries = new BattleAgentMountTopologyEntry[n];
            for (int i = 0; i < n; i++)
            {
                entries[i] = new BattleAgentMountTopologyEntry
                {
                    AgentIndex = r.GetUShort(),
                    HasMount = r.GetBool(),
                    MountAgentIndex = r.GetUShort(),
                    AgentX = r.GetFloat(),
                    AgentY = r.GetFloat(),
                    AgentZ = r.GetFloat(),
                    LookAngle = r.GetFloat(),
                    MountX = r.GetFloat(),
                    MountY = r.GetFloat(),
                    MountZ = r.GetFloat(),
                };
            }
            return new BattleAgentMountTopologyPacket { SequenceNumber = seq, Entries = entries };
        }

        /// <summary>
        /// Identifies rider, mount and affector by 16-bit agent indices, then a state byte and a
        /// killed flag, then rider position and look angle, then mount position.
        /// </summary>
        public static byte[] SerializeSpNativeBattleAgentMountDown(BattleAgentMountDownPacket p)
        {
            NetDataWriter w = CreateWriter(PacketType.SpNativeBattleAgentMountDown);
            w.Put(p.SequenceNumber);
            w.Put(p.RiderAgentIndex);
            w.Put(p.MountAgentIndex);
            w.Put(p.AffectorAgentIndex);
            w.Put(p.AgentState);
            w.Put(p.IsKilled);
            w.Put(p.RiderX);
            w.Put(p.RiderY);
            w.Put(p.RiderZ);
            w.Put(p.LookAngle);
            w.Put(p.MountX);
            w.Put(p.MountY);
            w.Put(p.MountZ);
            return w.CopyData();
        }

        /// <summary>
        /// Reads the mount-down fields in exactly the serializer's order. The three agent indices
        /// are 16-bit, followed by the state byte and killed flag.
        /// </summary>
        public static BattleAgentMountDownPacket DeserializeSpNativeBattleAgentMountDown(byte[] data)
        {
            NetDataReader r = CreateReader(data);
            return new BattleAgentMountDownPacket
            {
                SequenceNumber = r.GetUShort(),
                RiderAgentIndex = r.GetUShort(),
                MountAgentIndex = r.GetUShort(),
                AffectorAgentIndex = r.GetUShort(),
                AgentState = r.GetByte(),
                IsKilled = r.GetBool(),
                RiderX = r.GetFloat(),
                RiderY = r.GetFloat(),
                RiderZ = r.GetFloat(),
                LookAngle = r.GetFloat(),
                MountX = r.GetFloat(),
                MountY = r.GetFloat(),
                MountZ = r.GetFloat(),
            };
        }

        /// <summary>
        /// The order carries two positions, (PosX1, PosY1, PosZ1) and (PosX2, PosY2, PosZ2), plus
        /// target formation class, target agent and target number. CommandTeamRole is written last,
        /// which is what lets the reader treat it as optional.
        /// </summary>
        public static byte[] SerializeSpNativeBattleOrder(BattleOrderPacket p)
        {
            NetDataWriter w = CreateWriter(PacketType.SpNativeBattleOrder);
            w.Put(p.SequenceNumber);
            w.Put(p.Variant);
            w.Put(p.OrderType);
            w.Put(p.Side);
            w.Put(p.FormationMask);
            w.Put(p.IssuerPlayerId);
            w.Put(p.ContextFlags);
            w.Put(p.PosX1);
            w.Put(p.PosY1);
            w.Put(p.PosZ1);
            w.Put(p.PosX2);
            w.Put(p.PosY2);
            w.Put(p.PosZ2);
            w.Put(p.TargetFormationClass);
            w.Put(p.TargetHostAgentIndex);
            w.Put(p.TargetNumber);
            w.Put(p.CommandTeamRole);
            return w.CopyData();
        }

        /// <summary>
        /// Reads every field up to TargetNumber unconditionally. Only the final role byte depends
        /// on how much of the payload remains.
        /// </summary>
        public static BattleOrderPacket DeserializeSpNativeBattleOrder(byte[] data)
        {
            NetDataReader r = CreateReader(data);
            var pkt = new BattleOrderPacket
            {
                SequenceNumber = r.GetUShort(),
                Variant = r.GetByte(),
                OrderType = r.GetByte(),
                Side = r.GetByte(),
                FormationMask = r.GetUShort(),
                IssuerPlayerId = r.GetByte(),
                ContextFlags = r.GetByte(),
                PosX1 = r.GetFloat(),
                PosY1 = r.GetFloat(),
                PosZ1 = r.GetFloat(),
                PosX2 = r.GetFloat(),
                PosY2 = r.GetFloat(),
                PosZ2 = r.GetFloat(),
                TargetFormationClass = r.GetByte(),
                TargetHostAgentIndex = r.GetUShort(),
                TargetNumber = r.GetUShort(),
            };
            // Optional team-role suffix; when absent it is derived from the issuer.
            pkt.CommandTeamRole = r.AvailableBytes > 0
                ? r.GetByte()
                : TestCommands.TeamRouter.ToSideRelationCode(pkt.IssuerPlayerId);
            return pkt;
        }

        /// <summary>
        /// The payload is the header, a ushort count of (host agent index, formation class) pairs,
        /// and then CommandTeamRole after the list.
        /// </summary>
        public static byte[] SerializeSpNativeBattleFormationMembership(BattleFormationMembershipPacket p)
        {
            NetDataWriter w = CreateWriter(PacketType.SpNativeBattleFormationMembership);
            w.Put(p.BattleId ?? "");
            w.Put(p.SequenceNumber);
            w.Put(p.IssuerPlayerId);
            w.Put(p.Side);
            w.Put(p.ContextFlags);
            // count is uint16 on wire (cap 65535).
            int n = p.Entries?.Length ?? 0;
            // Entries past the cap are dropped rather than wrapping the count. For example, 70000
            // entries send a count of 65535 and only the first 65535 pairs, so the count and the
            // pairs that follow stay consistent.
            if (n > 65535) n = 65535;
            w.Put((ushort)n);
            for (int i = 0; i < n; i++)
            {
                w.Put(p.Entries[i].HostAgentIndex);
                w.Put(p.Entries[i].FormationClass);
            }
            w.Put(p.CommandTeamRole);
            return w.CopyData();
        }

        /// <summary>
        /// The header is read first, then the ushort count and the pairs, and the role byte last.
        /// </summary>
        public static BattleFormationMembershipPacket DeserializeSpNativeBattleFormationMembership(byte[] data)
        {
            NetDataReader r = CreateReader(data);
            var pkt = new BattleFormationMembershipPacket
            {
                BattleId = r.GetString(),
                SequenceNumber = r.GetUShort(),
                IssuerPlayerId = r.GetByte(),
                Side = r.GetByte(),
                ContextFlags = r.GetByte(),
            };
            ushort n = r.GetUShort();
            var entries = new BattleFormationMembershipEntry[n];
            for (int i = 0; i < n; i++)
            {
                entries[i] = new BattleFormationMembershipEntry
                {
                    HostAgentIndex = r.GetUShort(),
                    FormationClass = r.GetByte(),
                };
            }
            pkt.Entries = entries;
            // The role byte is reached only after every entry has been read. If the payload ends
            // there, the role is computed from IssuerPlayerId, in the same way as for battle
            // orders.
            pkt.CommandTeamRole = r.AvailableBytes > 0
                ? r.GetByte()
                : TestCommands.TeamRouter.ToSideRelationCode(pkt.IssuerPlayerId);
            return pkt;
        }

        /// <summary>
        /// Sends the battle id and a reason string, both empty when null.
        /// </summary>
        public static byte[] SerializeSpNativeBattleAbort(BattleAbortPacket p)
        {
            NetDataWriter w = CreateWriter(PacketType.SpNativeBattleAbort);
            w.Put(p.BattleId ?? "");
            w.Put(p.Reason ?? "");
            return w.CopyData();
        }

        /// <summary>
        /// The payload is the battle header, then a ushort-counted list of party results, then a
        /// ushort-counted list of hero results. Each party entry writes its killed casualties
        /// before its wounded ones through WriteTroopCasualties, and the reader calls
        /// ReadTroopCasualties in that same order.
        /// </summary>
        public static byte[] SerializeSpNativeBattleResult(SpNativeBattle.BattleResultPacket p)
        {
            NetDataWriter w = CreateWriter(PacketType.SpNativeBattleResult);
            w.Put(p.BattleId ?? "");
            w.Put(p.Outcome);
            w.Put(p.HostSideWasAttacker);
            // A null list counts as 0, and the count is cast to ushort for the wire.
            int pn = p.PartyResults?.Length ?? 0;
            w.Put((ushort)pn);
            for (int i = 0; i < pn; i++)
            {
                BattleResultPartyEntry e = p.PartyResults[i];
                w.Put(e.PartyStringId ?? "");
                w.Put(e.SideIndex);
                WriteTroopCasualties(w, e.Killed);
                WriteTroopCasualties(w, e.Wounded);
            }
            // Each hero entry is its id, a float HP fraction, and wounded and died flags.
            int hn = p.HeroResults?.Length ?? 0;
            w.Put((ushort)hn);
            for (int i = 0; i < hn; i++)
            {
                BattleResultHeroEntry e = p.HeroResults[i];
                w.Put(e.HeroStringId ?? "");
                w.Put(e.HpFraction);
                w.Put(e.Wounded);
                w.Put(e.Died);
            }
            return w.CopyData();
        }

        /// <summary>
        /// Rebuilds the result in write order. The party list must be read to its end before the
        /// hero count can be found.
        /// </summary>
        public static SpNativeBattle.BattleResultPacket DeserializeSpNativeBattleResult(byte[] data)
        {
            NetDataReader r = CreateReader(data);
            var p = new SpNativeBattle.BattleResultPacket
            {
                BattleId = r.GetString(),
                Outcome = r.GetByte(),
                HostSideWasAttacker = r.GetBool(),
            };
            // The ushort count is widened to int, so pn ranges from 0 to 65535 and is never
            // negative.
            int pn = r.GetUShort();
            p.PartyResults = new BattleResultPartyEntry[pn];
            for (int i = 0; i < pn; i++)
            {
                p.PartyResults[i] = new BattleResultPartyEntry
                {
                    PartyStringId = r.GetString(),
                    SideIndex = r.GetByte(),
                    Killed = ReadTroopCasualties(r),
                    Wounded = ReadTroopCasualties(r),
                };
            }
            // The hero count sits right after the last party entry's wounded casualties.
            int hn = r.GetUShort();
            p.HeroResults = new BattleResultHeroEntry[hn];
            for (int i = 0; i < hn; i++)
            {
                p.HeroResults[i] = new BattleResultHeroEntry
                {
                    HeroStringId = r.GetString(),
                    HpFraction = r.GetFloat(),
                    Wounded = r.GetBool(),
                    Died = r.GetBool(),
                };
            }
            return p;
        }

        /// <summary>
        /// The payload is battle id, map event id, source and gold gain, then four sections written
        /// by helpers: items, member troops, prisoner troops, and troop XP. Members and prisoners
        /// share WriteRewardTroops, so their sections use the same layout and must keep this order.
        /// </summary>
        public static byte[] SerializeSpNativeBattleReward(BattleRewardPacket p)
        {
            NetDataWriter w = CreateWriter(PacketType.SpNativeBattleReward);
            w.Put(p.BattleId ?? "");
            w.Put(p.MapEventId ?? "");
            w.Put(p.Source);
            w.Put(p.GoldGain);
            WriteRewardItems(w, p.Items);
            WriteRewardTroops(w, p.MemberRewards);
            WriteRewardTroops(w, p.PrisonerRewards);
            WriteRewardXp(w, p.TroopXp);
            return w.CopyData();
        }
    }
}
