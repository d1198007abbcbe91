/*
 * Tests the parts of RenderTrim that act on other mods' code. Each test starts the host with one
 * mod's plugin type, builds only the scene objects that mod reads (object database, player,
 * characters, items with ZDOs), runs engine frames, and then checks game state and the lines
 * written to Host.Log. The throttle hook flag, the lease lookup flag and the combat factor are
 * static and outlive a single test, so the tests that depend on them call NewSession right after
 * the start. Db, Item and Shown are the shared builders, and config entries are changed mid-test
 * through Entry from RenderTrimTests.
 */
using System.Linq;
using System.Reflection;
using BalrondMonsterMayhem;
using InventorySlots;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using static PerformanceFixes.Tests.RenderTrimTests;

namespace PerformanceFixes.Tests
{
    // RenderTrim's parts that act on other mods found by name (drop fixes, equipment visual skips, mod
    // throttles, the animation lease reset), each driven from the plug-in's start with the mod's stand-in loaded.
    public class RenderTrimCompanionTests
    {
        // The throttles hook once a session, and the lease type is looked up once a session; a new game
        // process starts without them, out of combat.
        static void NewSession()
        {
            // Both flags are private statics, so they are cleared by reflection; clearing them
            // lets the next start hook and look up again, as a fresh process would.
            const BindingFlags S = BindingFlags.Static | BindingFlags.NonPublic;
            typeof(RenderTrim.ModThrottles).GetField("patched", S).SetValue(null, false);
            typeof(RenderTrim.AnimFix).GetField("leaseLooked", S).SetValue(null, false);
            // The factor is static too, so a value left by an earlier test would otherwise carry
            // into this one.
            RenderTrim.Combat.factor = 0f;
        }

        // what a world load brings: the object database with these items
        static ObjectDB Db(params GameObject[] items)
        {
            var db = new GameObject("_ObjectDB").AddComponent<ObjectDB>();
            db.m_items.AddRange(items);
            // UpdateRegisters indexes m_items, so the tests can look items up by the stable hash
            // of their names.
            db.UpdateRegisters();
            return db;
        }

        /// <summary>
        /// The prefab is kept inactive while its ItemDrop is filled in, so Awake runs only on the
        /// clone once it is activated at pos. Each drop starts with a stack of 5, and the prefab is
        /// destroyed afterwards. The clone is renamed to drop the "(Clone)" suffix, so name checks
        /// see the plain item name.
        /// </summary>
        static ItemDrop Item(string name, Vector3 pos, int quality = 1)
        {
            var prefab = new GameObject(name);
            prefab.SetActive(false);
            var d = prefab.AddComponent<ItemDrop>();
            d.m_itemData.m_shared.m_name = name;
            d.m_itemData.m_quality = quality;
            d.m_itemData.m_stack = 5;
            GameObject go = Object.Instantiate(prefab, pos, Quaternion.identity);
            go.name = name;
            go.SetActive(true);
            Object.Destroy(prefab);
            return go.GetComponent<ItemDrop>();
        }

        // a character with its ZDO, its equipment shown through VisEquipment; body is its skinned body mesh
        static VisEquipment Shown(out ZDO zdo, SkinnedMeshRenderer body = null)
        {
            var go = new GameObject("Greyling");
            if (body != null) body.transform.SetParent(go.transform, false);
            // A new ZDOMan with a random session id gives every call its own ZDO; it is assigned
            // straight to the ZNetView, so the keys a test sets are the ones VisEquipment reads.
            zdo = new ZDOMan(Random.Range(1, int.MaxValue)).CreateNewZDO(Vector3.zero, 0);
            go.AddComponent<ZNetView>().m_zdo = zdo;
            new GameObject("_MonoUpdaters").AddComponent<MonoUpdaters>();
            return go.AddComponent<VisEquipment>();
        }

        [Fact]
        public void MonsterMayhem_drop_cap_is_lifted_or_raised_by_the_extra_slots_and_a_boss_keeps_its_unlimited_budget()
        {
            Host.Start(typeof(MonsterMayhemPlugin));
            // Kill builds a monster with six drop rows, each a differently named Hide prefab, and
            // kills it with a 1000 damage hit. It returns how many new Hide "(Clone)" roots
            // appeared in the scene, which is the number of rows that actually dropped.
            int Kill(string name = "Troll", Character.Faction faction = Character.Faction.ForestMonsters)
            {
                var troll = new GameObject(name);
                troll.AddComponent<Character>().m_faction = faction;
                var drop = troll.AddComponent<CharacterDrop>();
                for (int i = 0; i < 6; i++) drop.m_drops.Add(new CharacterDrop.Drop { m_prefab = new GameObject("Hide" + i) });
                int Dropped() => SceneManager.GetActiveScene().GetRootGameObjects().Count(g => g.name.StartsWith("Hide") && g.name.EndsWith("(Clone)"));
                int before = Dropped();
                troll.GetComponent<Character>().Damage(new HitData { m_damage = 1000f });
                return Dropped() - before;
            }
            // All six rows drop under the default settings, so the cap is bypassed outright.
            Assert.Equal(6, Kill());
            Assert.Contains("[Drop Fixes] MonsterMayhem 1.0.0 drop cap patch ok (at startup;", Host.Log);
            Assert.Contains(" Troll lvl 1: 6/6 drop rows rolled in (cap bypassed)", Host.Log);
            // With two extra slots the level 1 troll gets its cap plus 2, which comes to 5 rows,
            // instead of having no cap at all.
            Entry<int>("12. Drop Fixes", "ExtraSlotsInsteadOfDisable").Value = 2;
            Assert.Equal(5, Kill());
            Assert.Equal(6, Kill("Eikthyr", Character.Faction.Boss));     // MM's unlimited budget is left as it is
            Assert.Contains(" Eikthyr lvl 1: 6/6 drop rows rolled in (cap +2)", Host.Log);
        }

        [Fact]
        public void InventorySlots_rebuild_is_skipped_while_its_slot_data_is_unchanged()
        {
            Host.Start(typeof(InventorySlotsPlugin));
            Db(new GameObject("CapeWolf"), new GameObject("CapeLox"));
            VisEquipment vis = Shown(out ZDO zdo);
            // The Back slot key holds the stable hash of the cape prefab; Db registered both
            // capes, so either hash resolves.
            zdo.Set(InventorySlotsPlugin.ItemKey + "Back", "CapeWolf".GetStableHashCode());
            GameObject Cape() => InventorySlotsPlugin.EquipmentVisuals.Visuals.Single(v => v.Owner == vis).Instance;
            // After the first build the cape is parented to the VisEquipment. Thirty more frames
            // with the same slot data must leave the very same instance, which shows no rebuild
            // happened.
            Engine.Run(3);
            GameObject first = Cape();
            Assert.Same(vis.transform, first.transform.parent);
            Engine.Run(30);
            Assert.Same(first, Cape());
            // A new hash is a change in the slot data, so the very next frame rebuilds and the new
            // cape's clone takes the old one's place.
            zdo.Set(InventorySlotsPlugin.ItemKey + "Back", "CapeLox".GetStableHashCode());
            Engine.RunFrame();
            Assert.Equal("CapeLox(Clone)", Cape().name);
        }

        [Fact]
        public void Armor_bone_repair_is_skipped_while_body_and_armor_are_unchanged_until_the_recheck()
        {
            Host.Start(typeof(Balrond.AbsoluteOverhaulPlugin));
            var armor = new GameObject("ArmorTrollLeatherChest");
            var skin = armor.AddComponent<SkinnedMeshRenderer>();
            // The armor is rooted at itself, so a repaired binding shows up as its rootBone
            // becoming the body's Hips bone.
            skin.rootBone = armor.transform;
            Db(armor);
            var body = new GameObject("body").AddComponent<SkinnedMeshRenderer>();
            body.rootBone = new GameObject("Hips").transform;
            VisEquipment vis = Shown(out ZDO zdo, body);
            zdo.Set("ChestItem", "ArmorTrollLeatherChest".GetStableHashCode());
            Engine.Run(3);
            SkinnedMeshRenderer worn = vis.m_chestItemInstances[0].GetComponent<SkinnedMeshRenderer>();
            Assert.Same(body.rootBone, worn.rootBone);
            // the armor loses its binding while nothing the check reads changes: it waits for the recheck
            worn.rootBone = worn.transform;
            // The binding is still broken after 30 frames and repaired after 70, so the recheck
            // comes due somewhere between those two counts.
            Engine.Run(30);
            Assert.Same(worn.transform, worn.rootBone);
            Engine.Run(40);
            Assert.Same(body.rootBone, worn.rootBone);
        }

        [Fact]
        public void Rarity_glow_of_far_items_is_not_updated()
        {
            Host.Start(typeof(BalrondItemRarity.ItemRarityPlugin));
            NewSession();
            Db();
            SpawnPlayer(Vector3.zero);
            // Two quality 3 rubies are placed 5 m and 100 m from the player. After the hook is
            // logged, the near glow's scale changes between samples while the far one's stays
            // exactly as it was.
            Transform near = Item("Ruby", new Vector3(5f, 0f, 0f), 3).GetComponent<RarityWorldVFX>().m_glow;
            Transform far = Item("Ruby", new Vector3(100f, 0f, 0f), 3).GetComponent<RarityWorldVFX>().m_glow;
            Engine.Run(2);
            Assert.Contains("[Mod Throttles] hooked RarityWorldVFX.LateUpdate", Host.Log);
            Vector3 nearScale = near.localScale, farScale = far.localScale;
            Engine.Run(5);
            Assert.NotEqual(nearScale, near.localScale);
            Assert.Equal(farScale, far.localScale);
        }

        [Fact]
        public void Far_tamed_animals_feed_every_nth_frame()
        {
            Host.Start(WriteCfg("[Mod Throttles]\nAnimalFeeding_Throttle = true\n"), typeof(MonsterMayhemPlugin));
            NewSession();
            Db();
            SpawnPlayer(Vector3.zero);
            // Each call places a tamed boar at x with a raspberry 1 m away; eating shows as that
            // food's stack falling from 5 to 4.
            ItemDrop Fed(float x)
            {
                var boar = new GameObject("Boar");
                boar.transform.position = new Vector3(x, 0f, 0f);
                boar.AddComponent<Character>().m_tamed = true;
                return Item("Raspberry", new Vector3(x + 1f, 0f, 0f));
            }
            ItemDrop nearFood = Fed(10f), farFood = Fed(100f);
            // Within 70 frames only the near boar eats. The far boar, fed only on its throttled
            // frames, has eaten by frame 270.
            Engine.Run(70);
            Assert.Equal(4, nearFood.m_itemData.m_stack);
            Assert.Equal(5, farFood.m_itemData.m_stack);
            Engine.Run(200);
            Assert.Equal(4, farFood.m_itemData.m_stack);
        }

        [Fact]
        public void Hover_tooltip_updates_every_nth_frame()
        {
            Host.Start(WriteCfg("[Mod Throttles]\nZenHoverItem_Throttle = true\n"), typeof(ZenHoverItem.HoverItemPlugin));
            NewSession();
            Db();
            SpawnPlayer(Vector3.zero);
            var ui = new GameObject("Hud").AddComponent<Hud>().GetComponent<HoverItemUI>();
            ItemDrop coins = Item("Coins", new Vector3(1f, 0f, 0f));
            Engine.Run(2);
            int shown = 0;
            // The stack changes every frame for ten frames and the tooltip text is compared each
            // time. Exactly 5 matches mean the text is refreshed on half of those frames.
            for (int i = 1; i <= 10; i++)
            {
                coins.m_itemData.m_stack = i;
                Engine.RunFrame();
                if (ui.m_text == "Coins x" + i) shown++;
            }
            Assert.Equal(5, shown);
        }

        [Fact]
        public void Inspired_status_effect_is_registered_once_the_player_is_in_the_world()
        {
            Host.Start(typeof(Balrond.AbsoluteOverhaulPlugin));
            NewSession();
            ObjectDB db = Db();
            // Without a player nothing is registered, even after two frames; the effect appears
            // only once a player has spawned, and it is looked up by its stable name hash.
            Engine.Run(2);
            Assert.Empty(db.m_StatusEffects);
            SpawnPlayer(Vector3.zero);
            Engine.Run(2);
            Assert.NotNull(db.GetStatusEffect("SE_Inspired".GetStableHashCode()));
            Assert.Contains("[Mod Throttles] BAO Inspired status effect pre-registered in ", Host.Log);
        }

        [Fact]
        public void A_dual_wield_lease_left_held_is_reset_so_the_next_attack_is_sped_up_again()
        {
            Host.Start(typeof(Balrond.DualMastery.DualMasteryPlugin));
            NewSession();
            Player p = SpawnPlayer(Vector3.zero);
            Animator anim = p.GetComponent<Animator>();
            // The attack first runs at the lease's speed of 1.5.
            p.StartAttack(new Attack { m_duration = 0.1f });
            Engine.Run(2);
            Assert.Equal(1.5f, anim.speed);
            // another mod changes the speed mid-attack: the lease cannot hand it back and stays held
            anim.speed = 1.6f;
            Engine.Run(30);
            Assert.Equal(1f, anim.speed);
            Assert.Contains("animator speed 1.6 -> 1 (DualMastery lease: reset)", Host.Log);
            // A new attack is sped up to 1.5 again, which shows the reset released the lease
            // instead of leaving it held.
            p.StartAttack(new Attack { m_duration = 0.1f });
            Engine.Run(2);
            Assert.Equal(1.5f, anim.speed);
        }
    }
}
