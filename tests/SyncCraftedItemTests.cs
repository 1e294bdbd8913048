using System;
using System.Linq;
using BannerlordTogether.Network;
using TaleWorlds.Core;
using TaleWorlds.Localization;
using TaleWorlds.ObjectSystem;
using Xunit;

namespace BannerlordTogether.Tests
{
    [Collection("Static state")]
    public class SyncCraftedItemTests : IDisposable
    {
        private readonly SyncWorld _host = new SyncWorld();
        private readonly SyncWorld _client = new SyncWorld();

        public SyncCraftedItemTests()
        {
            foreach (SyncWorld world in new[] { _host, _client })
            {
                world.Enter();
                // A one-handed sword: blade, guard and handle, no pommel.
                var template = MBObjectManager.Instance.RegisterObject(new CraftingTemplate("sword_t")
                {
                    BuildOrders = new[] { CraftingPiece.PieceTypes.Blade, CraftingPiece.PieceTypes.Guard, CraftingPiece.PieceTypes.Handle },
                });
                foreach (var type in template.BuildOrders)
                    template.Pieces.Add(MBObjectManager.Instance.RegisterObject(new CraftingPiece(type.ToString().ToLowerInvariant() + "_1") { PieceType = type }));
            }
        }

        public void Dispose() => SyncWorld.Reset();

        private byte[] HostCraftedDefinition()
        {
            _host.Enter();
            var template = MBObjectManager.Instance.GetObject<CraftingTemplate>("sword_t");
            var pieces = Enumerable.Range(0, 4)
                .Select(i => (CraftingPiece.PieceTypes)i)
                .Select(type => template.Pieces.FirstOrDefault(p => p.PieceType == type) is CraftingPiece piece
                    ? WeaponDesignElement.CreateUsablePiece(piece, type == CraftingPiece.PieceTypes.Blade ? 110 : 100)
                    : WeaponDesignElement.GetInvalidPieceForType(type))
                .ToArray();
            var item = new ItemObject("crafted_sword_1")
            {
                IsCraftedByPlayer = true,
                WeaponDesign = new WeaponDesign(template, new TextObject("Wolf Fang"), pieces, "crafted_sword_1"),
            };
            Assert.True(CraftedItemReplication.TryExtract(item, out var def));
            return PacketSerializer.SerializeCraftedItemDefinition(def);
        }

        [Fact]
        public void ItemCraftedOnTheHostIsRebuiltOnTheClientFromItsDesign()
        {
            byte[] data = HostCraftedDefinition();

            _client.Enter();
            CoopSession.IsClient = true;
            Assert.True(new CraftedItemReplicationBehavior().HandleCraftedItemDefinition(PacketSerializer.DeserializeCraftedItemDefinition(data)));

            var item = MBObjectManager.Instance.GetObject<ItemObject>("crafted_sword_1");
            Assert.True(item.IsCraftedByPlayer);
            Assert.Equal("Wolf Fang", item.Name.ToString());
            Assert.Equal("sword_t", item.WeaponDesign.Template.StringId);
            Assert.Equal(new[] { "blade_1", "guard_1", "handle_1" }, item.WeaponDesign.UsedPieces.Where(p => p.IsValid).Select(p => p.CraftingPiece.StringId));
            Assert.Equal(110, item.WeaponDesign.UsedPieces[0].ScalePercentage);
        }

        /// <summary>A blank slot is allowed only for a piece type the template does not use.</summary>
        [Theory]
        [InlineData(3, true)]
        [InlineData(1, false)]
        public void ADesignWithABlankPieceIsRebuiltOnlyIfTheTemplateLacksThatPiece(int blankSlot, bool rebuilt)
        {
            _client.Enter();
            var pieceIds = new[] { "blade_1", "guard_1", "handle_1", "" };
            pieceIds[blankSlot] = "";

            bool ok = CraftedItemReplication.ReconstructAndRegister(new CraftedItemReplication.Definition
            {
                ItemId = "crafted_sword_2",
                TemplateId = "sword_t",
                WeaponName = "Blank",
                PieceIds = pieceIds,
                PieceScales = new[] { 100, 100, 100, 100 },
            });

            Assert.Equal(rebuilt, ok);
            Assert.Equal(rebuilt, MBObjectManager.Instance.GetObject<ItemObject>("crafted_sword_2") != null);
        }
    }
}
