/*
 * Tests start-up. Load reads the settings text, builds the enemy prefab from game assets and
 * registers it with REPOLib. PoolWeight then decides whether the level's regular draw can pick it.
 * The tests inspect the registered content, the built prefab hierarchy and the director's tier
 * lists and enemy list after Level.
 */
using System.Linq;
using Mannequin;
using REPOLib.Modules;
using UnityEngine;
using Xunit;

namespace Mannequin.Tests
{
    public class LoadTests : World
    {
        [Fact]
        public void Load_binds_settings_from_the_file_and_registers_the_built_enemy()
        {
            // DifficultyTier = 2 places the setup in enemiesDifficulty2 and sets the parent's
            // difficulty to match.
            Settings("[Mannequin]\nHealth = 5000\n\n[Spawn]\nDifficultyTier = 2\n");
            Load();

            Assert.Contains("Mannequin v1.1.2 loaded: enemy prefab built and registered with REPOLib.", Log);
            var content = Enemies.RegisteredEnemies.Last();
            Assert.Equal("Enemy - Mannequin", content.Setup.name);
            Assert.Same(Plugin.Prefab, content.SpawnObjects.Single());
            Assert.Same(Plugin.Prefab, content.Setup.spawnObjects.Single().Prefab);
            Assert.Contains(content.Setup, EnemyDirector.instance.enemiesDifficulty2);

            var prefab = Plugin.Prefab.transform;
            var model = prefab.Find("Enable").Find("Visuals").Find("MannequinModel");
            // The model's descendants must match ModelLayout.Parts by name, in any order. Skip(1)
            // drops the model root, since GetComponentsInChildren includes the object's own
            // Transform.
            Assert.Equal(ModelLayout.Parts.OrderBy(n => n), model.GetComponentsInChildren<Transform>(true).Skip(1).Select(t => t.name).OrderBy(n => n));
            Assert.NotNull(prefab.GetComponentInChildren<MannequinAI>(true));
            Assert.Equal("Controller", prefab.GetComponentInChildren<MannequinAI>(true).name);
            Assert.Equal("Rigidbody", prefab.GetComponentInChildren<HeavyImpact>(true).name);
            // The built prefab carries no valuable thrower, thrower animation or Animator.
            Assert.Null(prefab.GetComponentInChildren<EnemyValuableThrower>(true));
            Assert.Null(prefab.GetComponentInChildren<EnemyValuableThrowerAnim>(true));
            Assert.Null(prefab.GetComponentInChildren<Animator>(true));
            Assert.Equal(3000, prefab.GetComponentInChildren<EnemyHealth>(true).health);
            Assert.Equal(EnemyParent.Difficulty.Difficulty2, prefab.GetComponent<EnemyParent>().difficulty);
        }

        [Fact]
        public void A_missing_game_prefab_logs_the_failure_and_registers_nothing()
        {
            // Marking this game prefab as missing makes the build fail. The failure is logged, the
            // registered count is unchanged and nothing is added to difficulty tier 3.
            GameAssets.Missing.Add("Enemies/Enemy - Valuable Thrower");
            int before = Enemies.RegisteredEnemies.Count;
            Load();

            Assert.Contains("Failed to build/register the Mannequin", Log);
            Assert.DoesNotContain("loaded:", Log);
            Assert.Equal(before, Enemies.RegisteredEnemies.Count);
            Assert.Empty(EnemyDirector.instance.enemiesDifficulty3);
        }

        [Fact]
        public void The_normal_draw_picks_it_by_pool_weight()
        {
            Load();
            // The default pool weight gives a rarity chance of 100, so the regular draw of Level
            // picks it.
            Assert.Equal(100f, Plugin.Setup.rarityPreset.chance);
            Level();

            Assert.Contains(Plugin.Setup, EnemyDirector.instance.enemyList);
            Assert.NotNull(MannequinAI.Existing());
            Assert.Contains("[Mannequin] Spawned at", Log);
        }

        [Fact]
        public void Pool_weight_zero_strips_it_from_the_draw()
        {
            Settings("[Spawn]\nPoolWeight = 0\n");
            Load();
            // With weight 0 the chance is 1, and the setup is also taken out of every tier list,
            // so the level spawns none.
            Assert.Equal(1f, Plugin.Setup.rarityPreset.chance);
            Level();

            var director = EnemyDirector.instance;
            Assert.DoesNotContain(Plugin.Setup, director.enemiesDifficulty1.Concat(director.enemiesDifficulty2).Concat(director.enemiesDifficulty3));
            Assert.Empty(director.enemyList);
            Assert.Contains("[Mannequin] Removed from the regular monster picks (PoolWeight = 0).", Log);
            Assert.Null(MannequinAI.Existing());
        }
    }
}
