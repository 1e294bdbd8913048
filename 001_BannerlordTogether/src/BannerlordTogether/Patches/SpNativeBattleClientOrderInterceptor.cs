/*
 * Forwards the local player's orders from the vanilla OrderController to the host as serialized
 * BattleOrderPacket messages, but only on a client during an SP-native battle. TryApply registers
 * one Harmony hook per enabled SetOrder overload through Patch. The static flags decide whether
 * each hook is empty or full, and whether it sits in the prefix or postfix slot. At call time each
 * full hook asks ShouldIntercept whether the call came from the player team's controller. It then
 * builds the shared fields with BuildBase, adds that overload's target data and passes the packet
 * to Send. The only state kept between calls is the sequence counter.
 */
using System;
using System.Reflection;
using BannerlordTogether;
using BannerlordTogether.Network;
using BannerlordTogether.SpNativeBattle;
using Diagnostics;
using HarmonyLib;
using TaleWorlds.Core;
using TaleWorlds.Engine;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;
using TestCommands;

namespace BannerlordTogether.Patches
{
    /// <summary>
    /// Client-side Harmony hooks on the vanilla OrderController used during a SP-native shared battle.
    /// Orders given by the local player are sent to the host as side-stamped order packets.
    /// Each overload is patched only when its Enable flag is set.
    /// </summary>
    internal static class SpNativeBattleClientOrderInterceptor
    {
        /// <summary>
        /// Sequence counter stamped into each packet; BuildBase pre-increments it, so the first
        /// packet built carries 1.
        /// </summary>
        private static ushort _orderSequence;

        /// <summary>
        /// Each Enable flag selects one OrderController overload for TryApply; with these defaults
        /// only the single-argument SetOrder is patched.
        /// </summary>
        public static bool EnablePlain = true;
        public static bool EnableWithPos = false;
        public static bool EnableWithFormation = false;
        public static bool EnableWithAgent = false;
        public static bool EnableWithTwoPos = false;
        /// <summary>
        /// UseEmptyPostfix attaches a do-nothing hook instead of the OnSetOrder_* handler, and
        /// UsePrefix picks the prefix slot over the postfix slot. Both default to true, so by
        /// default SetOrder gets EmptyPrefix and no packet is ever built or sent.
        /// </summary>
        public static bool UseEmptyPostfix = true;
        public static bool UsePrefix = true;

        /// <summary>
        /// The flags are read only while patching, so changing them afterwards does not alter hooks
        /// already attached; a null Harmony instance makes this do nothing.
        /// </summary>
        public static void TryApply(Harmony harmony)
        {
            if (harmony == null) return;
            try
            {
                var controllerType = typeof(OrderController);
                var orderTypeType = typeof(OrderType);
                var formationType = typeof(Formation);
                var agentType = typeof(Agent);
                var positionType = typeof(WorldPosition);
                int applied = 0;
                int skipped = 0;
                // Mode label for the logs; for example, UsePrefix=false with UseEmptyPostfix=false
                // gives POSTFIX-FULL-BODY.
                string mode = (UsePrefix ? "PREFIX-" : "POSTFIX-") + (UseEmptyPostfix ? "EMPTY-BODY" : "FULL-BODY");
                DiagnosticLog2.Log("[CLIENT SPNATIVE ORDER] Interceptor mode=" + mode);

                // Patch returns 1 on success and 0 otherwise, so applied counts hooked overloads;
                // skipped counts only disabled overloads, not ones that failed or were not found.
                if (EnablePlain)
                    applied += Patch(harmony, controllerType, "SetOrder", new[] { orderTypeType }, "OnSetOrder_Plain");
                else
                    skipped++;

                if (EnableWithPos)
                    applied += Patch(harmony, controllerType, "SetOrderWithPosition", new[] { orderTypeType, positionType }, "OnSetOrder_WithPos");
                else
                    skipped++;

                if (EnableWithFormation)
                    applied += Patch(harmony, controllerType, "SetOrderWithFormation", new[] { orderTypeType, formationType }, "OnSetOrder_WithFormation");
                else
                    skipped++;

                if (EnableWithAgent)
                    applied += Patch(harmony, controllerType, "SetOrderWithAgent", new[] { orderTypeType, agentType }, "OnSetOrder_WithAgent");
                else
                    skipped++;

                if (EnableWithTwoPos)
                    applied += Patch(harmony, controllerType, "SetOrderWithTwoPositions", new[] { orderTypeType, positionType, positionType }, "OnSetOrder_WithTwoPos");
                else
                    skipped++;

                DiagnosticLog2.Log($"[CLIENT SPNATIVE ORDER] Interceptor TryApply complete: {applied} applied, {skipped} skipped mode={mode}");
            }
            catch (Exception ex)
            {
                // An exception here stops the remaining overloads from being registered, while
                // those already patched stay patched.
                DiagnosticLog2.Log("[CLIENT SPNATIVE ORDER] Interceptor TryApply failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Resolves the public instance overload by its exact parameter types, then picks the hook
        /// by name: the empty one when UseEmptyPostfix is set, otherwise postfixName. Harmony binds
        /// the hook's parameters to the target's by name, so they must keep the original parameter
        /// names.
        /// </summary>
        private static int Patch(Harmony harmony, Type targetType, string methodName, Type[] argTypes, string postfixName)
        {
            try
            {
                var target = targetType.GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public, null, argTypes, null);
                if (target == null)
                {
                    DiagnosticLog2.Log($"[CLIENT SPNATIVE ORDER] patch SKIP {targetType.Name}.{methodName}({argTypes.Length} args) — method not found on this engine version");
                    return 0;
                }

                string emptyHook = UsePrefix ? "EmptyPrefix" : "EmptyPostfix";
                string hookName = UseEmptyPostfix ? emptyHook : postfixName;
                // Hooks are private static members of this class found by reflection, so renaming
                // an OnSetOrder_* method turns its patch into a logged skip.
                var hook = typeof(SpNativeBattleClientOrderInterceptor).GetMethod(hookName, BindingFlags.Static | BindingFlags.NonPublic);
                if (hook == null)
                {
                    DiagnosticLog2.Log("[CLIENT SPNATIVE ORDER] patch SKIP " + targetType.Name + "." + methodName + " — hook " + hookName + " not found");
                    return 0;
                }

                // A void prefix never skips the original, so in either slot the vanilla order
                // still runs locally; the slot only decides whether the hook sees the call before
                // or after it.
                if (UsePrefix)
                    harmony.Patch(target, new HarmonyMethod(hook), null, null, null);
                else
                    harmony.Patch(target, null, new HarmonyMethod(hook), null, null);

                DiagnosticLog2.Log($"[CLIENT SPNATIVE ORDER] patch applied {targetType.Name}.{methodName}({argTypes.Length} args) slot={(UsePrefix ? "PREFIX" : "POSTFIX")} hook={hookName}");
                return 1;
            }
            catch (Exception ex)
            {
                DiagnosticLog2.Log("[CLIENT SPNATIVE ORDER] patch FAILED " + targetType.Name + "." + methodName + ": " + ex.Message);
                return 0;
            }
        }

        /// <summary>
        /// Do-nothing hooks that attach a patch with no behaviour.
        /// </summary>
        private static void EmptyPostfix()
        {
        }

        private static void EmptyPrefix()
        {
        }

        /// <summary>
        /// Each OnSetOrder_* hook filters with ShouldIntercept, fills its variant's extra fields
        /// onto the base packet and sends it; every exception is logged and swallowed, so it never
        /// reaches the game's order code.
        /// </summary>
        private static void OnSetOrder_Plain(OrderController __instance, OrderType orderType)
        {
            try
            {
                if (!ShouldIntercept(__instance)) return;
                Send(BuildBase(__instance, orderType, BattleOrderVariant.Plain));
            }
            catch (Exception ex)
            {
                LogFailure(SafeToString(orderType), ex);
            }
        }

        private static void OnSetOrder_WithPos(OrderController __instance, OrderType orderType, WorldPosition orderPosition)
        {
            try
            {
                if (!ShouldIntercept(__instance)) return;
                var packet = BuildBase(__instance, orderType, BattleOrderVariant.WithPos);
                // Only the ground point of the WorldPosition is sent, as three floats.
                Vec3 pos = orderPosition.GetGroundVec3();
                packet.PosX1 = pos.x;
                packet.PosY1 = pos.y;
                packet.PosZ1 = pos.z;
                Send(packet);
            }
            catch (Exception ex)
            {
                LogFailure(SafeToString(orderType), ex);
            }
        }

        private static void OnSetOrder_WithFormation(OrderController __instance, OrderType orderType, Formation orderFormation)
        {
            try
            {
                if (!ShouldIntercept(__instance)) return;
                var packet = BuildBase(__instance, orderType, BattleOrderVariant.WithFormation);
                // A null target formation is encoded as 255.
                packet.TargetFormationClass = orderFormation != null ? (byte)(int)orderFormation.FormationIndex : (byte)255;
                Send(packet);
            }
            catch (Exception ex)
            {
                LogFailure(SafeToString(orderType), ex);
            }
        }

        private static void OnSetOrder_WithAgent(OrderController __instance, OrderType orderType, Agent agent)
        {
            try
            {
                if (!ShouldIntercept(__instance)) return;
                var packet = BuildBase(__instance, orderType, BattleOrderVariant.WithAgent);
                // A null agent and a negative agent index both become 0.
                packet.TargetHostAgentIndex = agent != null ? (ushort)Math.Max(0, agent.Index) : (ushort)0;
                Send(packet);
            }
            catch (Exception ex)
            {
                LogFailure(SafeToString(orderType), ex);
            }
        }

        private static void OnSetOrder_WithTwoPos(OrderController __instance, OrderType orderType, WorldPosition position1, WorldPosition position2)
        {
            try
            {
                if (!ShouldIntercept(__instance)) return;
                var packet = BuildBase(__instance, orderType, BattleOrderVariant.WithTwoPos);
                // The first position goes into the *1 fields and the second into the *2 fields.
                Vec3 first = position1.GetGroundVec3();
                Vec3 second = position2.GetGroundVec3();
                packet.PosX1 = first.x;
                packet.PosY1 = first.y;
                packet.PosZ1 = first.z;
                packet.PosX2 = second.x;
                packet.PosY2 = second.y;
                packet.PosZ2 = second.z;
                Send(packet);
            }
            catch (Exception ex)
            {
                LogFailure(SafeToString(orderType), ex);
            }
        }

        private static string SafeToString(OrderType orderType)
        {
            // Keeps the failure log from throwing itself, falling back to "?".
            try { return orderType.ToString(); } catch { return "?"; }
        }

        /// <summary>
        /// True only on a connected client in an SP-native battle whose local main agent is not
        /// pseudo-dead, and only for the player team's own PlayerOrderController; any other
        /// controller, missing object or exception gives false.
        /// </summary>
        private static bool ShouldIntercept(OrderController controller)
        {
            try
            {
                if (controller == null) return false;
                if (!CoopSession.IsClient) return false;
                if (!CoopSession.InSpNativeBattle) return false;
                if (CoopSession.Client == null) return false;
                var behavior = SpNativeBattleClientMissionBehavior.Instance;
                if (behavior == null) return false;
                if (behavior.IsLocalMainPseudoDead) return false;
                var mission = Mission.Current;
                if (mission == null) return false;
                var playerTeam = mission.PlayerTeam;
                if (playerTeam == null) return false;
                return controller == playerTeam.PlayerOrderController;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Builds the fields shared by every variant: one bit per selected formation, the issuer's
        /// side and the next sequence number.
        /// </summary>
        private static BattleOrderPacket BuildBase(OrderController controller, OrderType orderType, BattleOrderVariant variant)
        {
            bool hideout = HideoutMissionChecks.IsHideoutBattleActive();
            ushort mask = 0;
            if (controller.SelectedFormations != null)
            {
                // In a hideout battle the mask comes from HideoutMissionChecks, which is also
                // asked to sync the selected formations before the packet is built.
                if (hideout)
                {
                    mask = HideoutMissionChecks.BuildFormationMask(controller.SelectedFormations, false);
                    HideoutMissionChecks.SyncFormations(controller.SelectedFormations, false);
                }
                else
                {
                    foreach (var formation in controller.SelectedFormations)
                    {
                        if (formation == null) continue;
                        int index = (int)formation.FormationIndex;
                        // Formation indices 0 to 15 map to bits; for example, selecting formations
                        // 0 and 2 gives mask 0x0005. Indices outside that range are left out.
                        if (index >= 0 && index < 16)
                            mask |= (ushort)(1 << index);
                    }
                }
            }

            // Defender maps to 1; attacker, any other side, or an owner without a team maps to 0.
            byte side = 0;
            if (controller.Owner?.Team != null)
                side = (byte)(controller.Owner.Team.Side == BattleSideEnum.Defender ? 1 : 0);

            return new BattleOrderPacket
            {
                SequenceNumber = ++_orderSequence,
                Variant = (byte)variant,
                OrderType = (byte)(int)orderType,
                Side = side,
                FormationMask = mask,
                CommandTeamRole = TeamRouter.ToSideRelationCode((byte)1),
                IssuerPlayerId = 1
            };
        }

        private static void Send(BattleOrderPacket packet)
        {
            if (CoopSession.Client == null) return;
            // An order whose mask has no formation bits is dropped here, after BuildBase has
            // already used up a sequence number.
            if (packet.FormationMask == 0) return;
            // The bytes are sent raw over the client connection, and the log line casts the packet
            // fields back to enum names.
            byte[] data = PacketSerializer.SerializeSpNativeBattleOrder(packet);
            CoopSession.Client.SendRaw(data);
            DiagnosticLog2.Log($"[CLIENT SPNATIVE ORDER] sent variant={(BattleOrderVariant)packet.Variant} " +
                $"orderType={(OrderType)packet.OrderType} mask=0x{packet.FormationMask:X4} " +
                $"side={packet.Side} role={(SpNativeCommandTeamRole)packet.CommandTeamRole} seq={packet.SequenceNumber}");
        }

        private static void LogFailure(string orderType, Exception ex)
        {
            DiagnosticLog2.Log("[CLIENT SPNATIVE ORDER] postfix failed orderType=" + orderType + ": " + ex.Message);
        }
    }
}
