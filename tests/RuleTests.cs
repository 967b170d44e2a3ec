/*
 * Checks the rules under the jobs one at a time: the ritual data surviving its ZDO text, grid
 * sizing, the piece and slot limits, the rune's refusals, restarting a stale run, a rite with no
 * routed calls, and matching the trader by name. Tests reuse the JobTests scenes and put changed
 * settings, stack sizes and brush size back in finally blocks, so later tests start from defaults.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace EasyRoofing.Tests
{
    /// <summary>
    /// The rules, branches and refusals that the jobs rest on.
    /// </summary>
    public class RuleTests
    {
        [Fact]
        public void ChestJobRoundTripsThroughItsZdoText()
        {
            new Play();
            // Odd values (colons in names, a huge coordinate, a tiny one, a non-round angle) must
            // come back unchanged through the text form.
            RitualData data = new RitualData { Target = "darkwood_roof", Width = 3, Height = 2 };
            data.Pieces.Add(new PieceRecord { Prefab = "wood_roof", Position = new Vector3(1.25f, -3.5f, 0.001f), Rotation = Quaternion.Euler(0f, 33.3f, 0f) });
            data.Pieces.Add(new PieceRecord { Prefab = "wood:roof_45", Position = new Vector3(1e6f, 0.1f, -7f), Rotation = Quaternion.identity });
            data.Required["FineWood"] = 6;
            data.Required["odd:name"] = 12;

            // Pending is set before the two chests are created and cleared right after, so only
            // chests made in between can take it.
            RitualChest.Pending = data;
            RitualChest.PendingConsumed = false;
            RitualChest first = Object.Instantiate(RooferItems.ChestPrefab, new Vector3(0f, 0f, 8f), Quaternion.identity).GetComponent<RitualChest>();
            RitualChest second = Object.Instantiate(RooferItems.ChestPrefab, new Vector3(0f, 0f, 12f), Quaternion.identity).GetComponent<RitualChest>();
            RitualChest.Pending = null;
            // One engine step lets both new chests run their setup before the checks.
            Engine.Step(0.03f);

            Assert.Equal(data.Pieces, first.Pieces);
            Assert.Equal(data.Required.OrderBy(p => p.Key), first.Required.OrderBy(p => p.Key));
            Assert.Equal(("darkwood_roof", RitualChest.StateWaiting), (first.Target, first.State));
            Assert.Equal((3, 2), (first.Container.GetInventory().GetWidth(), first.Container.GetInventory().GetHeight()));
            // Only one chest takes a pending job.
            Assert.Equal(0, second.State);
            Assert.Empty(second.Pieces);
        }

        [Theory]
        [InlineData(10, 5, 2)]
        [InlineData(33, 7, 5)]
        [InlineData(0, 1, 1)]
        public void ChestGridIsNarrowedToWasteLeastSlots(int slots, int width, int height)
        {
            int w;
            int h;
            // Worked cases: 10 slots give 5 × 2 with none spare, 33 give 7 × 5 = 35 with two
            // spare, and 0 still gives a 1 × 1 grid.
            RitualChest.SizeFor(slots, out w, out h);
            Assert.Equal((width, height), (w, h));
        }

        [Fact]
        public void PaintingStopsAtTheLimitAndValidationRefusesNothingOrTooMuch()
        {
            Play play = new Play(Play.Roofer("darkwood_roof")).Do(JobTests.Roof);
            // With a limit of 2, the paint stroke stops at two of the three roofs.
            Plugin.MaxPieces.Value = 2;
            try
            {
                play.Do(JobTests.PaintRow);
                Assert.Equal("Limit reached: 2 pieces", Play.Last);
                Assert.Equal(2, RooferController.BuildData().Pieces.Count);
            }
            finally
            {
                // Restores the default limit even when an assertion fails.
                Plugin.MaxPieces.Value = 200;
            }

            // Painted pieces that are gone leave nothing to validate.
            foreach (Piece piece in Resources.FindObjectsOfTypeAll<Piece>().Where(p => p.gameObject.activeInHierarchy))
            {
                // Destroys every active piece, so the painted selection points at nothing.
                ZNetScene.instance.Destroy(piece.gameObject);
            }
            play.Do("frames 1", "press BuildMenu");
            Assert.Equal("Nothing to transform.", Play.Last);
            Assert.False(RoofMenu.IsOpen);

            // With one item a stack, twelve darkwood pieces need 36 slots.
            List<ItemDrop.ItemData.SharedData> materials = new[] { "FineWood", "Tar" }
                .Select(name => ObjectDB.instance.GetItemPrefab(name).GetComponent<ItemDrop>().m_itemData.m_shared).ToList();
            // With a stack size of 1 each unit takes a slot. Twelve pieces × (2 + 1) = 36 slots,
            // over the 32 of an 8 × 4 chest.
            materials.ForEach(shared => shared.m_maxStackSize = 1);
            try
            {
                play.Do("press Backspace");
                // x of 0, 2, 4 or 6 and z of 4, 6 or 8 make a block of twelve wood roofs.
                for (int x = 0; x < 8; x += 2)
                {
                    for (int z = 4; z <= 8; z += 2)
                    {
                        play.Do("build wood_roof " + x + " 3 " + z);
                    }
                }
                // Four notches up enlarge the brush so one stroke at the block's centre (3, 6)
                // paints all twelve.
                play.Do("wheel 1", "wheel 1", "wheel 1", "wheel 1", "aim 3 3 6", "hold Attack", "frames 2", "release Attack");
                play.Do("press BuildMenu");
                Assert.Equal("Too many resources: the chest would need 36 slots (max 32). Remove some pieces.", Play.Last);
                Assert.Equal(12, RooferController.BuildData().Pieces.Count);
            }
            finally
            {
                // Puts back stacks of 50 and the original brush size.
                materials.ForEach(shared => shared.m_maxStackSize = 50);
                play.Do("wheel -1", "wheel -1", "wheel -1", "wheel -1");
            }
            play.NoErrors();
        }

        [Fact]
        public void RuneRefusesWhileIncompleteBusyRunningOrWithTheRoofGone()
        {
            // A rune on an empty chest is refused.
            Play play = JobTests.ChestPlaced().Do("give EasyRoofing_ThunderRune 3", "use EasyRoofing_ThunderRune");
            Assert.Equal("The chest is still missing resources.", Play.Last);

            // With the chest open, the rune is refused even though the chest is full.
            play.Do("give FineWood 6", "give Tar 3", "put FineWood", "put Tar", "open", "use EasyRoofing_ThunderRune", "close");
            Assert.Equal("Someone is using the chest.", Play.Last);

            // A run that was lost stays refused until it is stale.
            RitualChest chest = Play.Chest();
            chest.SetState(RitualChest.StateRunning);
            play.Do("use EasyRoofing_ThunderRune");
            Assert.Equal("The ritual is already in progress.", Play.Last);
            // Refusals consume no rune: all three remain.
            Assert.Equal(3, Play.Me.GetInventory().CountItems("Thunder Rune"));

            chest.SetState(RitualChest.StateWaiting);
            // Names starting with "wood_roof(" pick out the placed copies of the plain roof only,
            // so the painted roofs are gone but the corner stays.
            foreach (Piece piece in Resources.FindObjectsOfTypeAll<Piece>().Where(p => p.gameObject.activeInHierarchy && p.name.StartsWith("wood_roof(")))
            {
                ZNetScene.instance.Destroy(piece.gameObject);
            }
            play.Do("frames 1", "use EasyRoofing_ThunderRune");
            Assert.Equal("No roof piece of this ritual was found nearby.", Play.Last);
            Assert.Equal(3, Play.Me.GetInventory().CountItems("Thunder Rune"));
            play.NoErrors();
        }

        [Fact]
        public void StaleRunMayStartAgain()
        {
            Play play = JobTests.ChestFilled();
            Play.Chest().SetState(RitualChest.StateRunning);
            // After 61 s the forced run counts as stale. The rune is accepted and used (two runes
            // become one) and the chest runs again.
            play.Do("wait 61", "use EasyRoofing_ThunderRune");
            Assert.Equal(1, Play.Me.GetInventory().CountItems("Thunder Rune"));
            Assert.Equal(RitualChest.StateRunning, Play.Chest().State);
        }

        [Fact]
        public void RiteWithoutRoutedCallsPlaysHere()
        {
            Play play = JobTests.ChestFilled();
            // With no routed RPC instance, the rite still plays its effect and strike locally.
            ZRoutedRpc.instance = null;
            play.Do("use EasyRoofing_ThunderRune", "wait 3.6");
            Assert.Contains("[effect] fx_thunder_rumble", play.Out.ToString());
            Assert.Contains("[lightning] strike at (2.0, 3.1, 0.0)", play.Out.ToString());
        }

        [Fact]
        public void TraderIsChosenByNameWithoutCaseOrSpaces()
        {
            Play play = new Play("globalkey defeated_eikthyr");
            Trader haldor = Resources.FindObjectsOfTypeAll<Trader>().Single(t => t.gameObject.activeInHierarchy);
            try
            {
                // The trader name is matched ignoring case and spaces, while an empty name matches
                // no trader.
                Plugin.TraderName.Value = " hal DOR ";
                Assert.Contains(haldor.GetAvailableItems(), i => i.m_prefab == RooferItems.HammerDrop);
                Plugin.TraderName.Value = "";
                Assert.DoesNotContain(haldor.GetAvailableItems(), i => i.m_prefab == RooferItems.HammerDrop);
            }
            finally
            {
                Plugin.TraderName.Value = "Haldor";
            }
        }
    }
}
