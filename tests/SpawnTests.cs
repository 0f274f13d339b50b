/*
 * Tests how a Mannequin enters a level. It covers the bonus copy that BonusChance may add on the
 * host, and the debug key that spawns it near the host or brings it back. It also covers the reset
 * on every spawn with its two-second Spawn state, and the enemy name taken from the Language
 * setting or the game's locale.
 */
using System.Linq;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using Xunit;

namespace Mannequin.Tests
{
    public class SpawnTests : World
    {
        [Fact]
        public void A_bonus_copy_is_spawned_away_from_the_players()
        {
            Settings("[Spawn]\nPoolWeight = 0\nBonusChance = 100\n");
            Load();
            var player = Level();
            // No bonus copy exists at 3.5 s, but one has appeared by 4.5 s, at least 15 m from the
            // player, and there is still only one 5 s later.
            Run(3.5f);
            Assert.Null(Mannequin);
            Run(1f);

            Assert.Contains("[Mannequin] Bonus copy spawned at (", Log);
            Assert.NotNull(Mannequin);
            Assert.True(Vector3.Distance(Body(Mannequin).position, player.transform.position) >= 15f);
            Run(5f);
            Assert.Equal(1, Count(Log, "Bonus copy spawned"));
        }

        [Theory]
        [InlineData("PoolWeight = 0\nBonusChance = 0", false, 0)]   // 0 %
        [InlineData("PoolWeight = 100\nBonusChance = 100", false, 1)] // the normal draw brought one
        [InlineData("PoolWeight = 0\nBonusChance = 100", true, 0)]    // a client never spawns
        public void No_bonus_copy_at_zero_percent_beside_a_live_one_or_on_a_client(string spawn, bool client, int alive)
        {
            Settings("[Spawn]\n" + spawn + "\n");
            Load();
            // A client is multiplayer mode without the master role.
            GameManager.gameMode = client ? 1 : 0;
            PhotonNetwork.IsMasterClient = !client;
            Level();
            Run(10f);

            Assert.DoesNotContain("Bonus copy spawned", Log);
            // MannequinAI.All can hold destroyed entries, and the Unity bool conversion in the
            // filter counts only live ones.
            Assert.Equal(alive, MannequinAI.All.Count(a => a));
        }

        [Fact]
        public void The_spawn_key_spawns_it_ahead_of_the_host_then_brings_it_back()
        {
            Settings("[Spawn]\nPoolWeight = 0\n[Debug]\nEnableSpawnKey = true\n");
            Load();
            var player = Level();
            Input.Press(KeyCode.F4);
            Run(0.1f);

            // The logged point is 0.4 m below the body's position, since the body sits above the
            // spawn point.
            Assert.Contains("[Debug] Mannequin spawned at (0.00, 0.10, -14.00).", Log);
            var ai = Mannequin;
            Assert.True(Vector3.Distance(Body(ai).position, new Vector3(0f, 0.5f, -14f)) < 0.01f);
            Assert.True(Vector3.Dot(ai.GetComponentInParent<EnemyParent>().transform.forward, Vector3.back) > 0.99f);

            // After the host moves to x = 10 and a one-second pause, the same instance is brought
            // to (10, 0.1, 4) rather than a new one spawned.
            player.transform.position = new Vector3(10f, 0f, 0f);
            Run(0.9f);
            Input.Press(KeyCode.F4);
            Run(0.1f);
            Assert.Contains("[Debug] Mannequin brought to (10.00, 0.10, 4.00).", Log);
            Assert.Same(ai, Mannequin);
            Assert.True(Vector3.Distance(Body(ai).position, new Vector3(10f, 0.5f, 4f)) < 0.01f);
            // Bringing it restarts the Spawn state: still Spawn at 1.8 s, hunting by 2.0 s.
            Run(1.8f);
            Assert.Equal(MannequinAI.State.Spawn, ai.state);
            Run(0.2f);
            Assert.Contains("[Mannequin] Spawn -> Hunt", Log);
        }

        [Fact]
        public void The_spawn_key_needs_the_setting_the_host_a_level_and_a_pause()
        {
            Settings("[Spawn]\nPoolWeight = 0\n[Debug]\nEnableSpawnKey = false\n");
            Load();
            Input.Press(KeyCode.F4);
            Run(1f);
            Assert.DoesNotContain("[Debug]", Log);

            // Changing the config entry takes effect without reloading.
            Plugin.CfgDebugSpawn.Value = true;
            Input.Press(KeyCode.F4);
            Run(1f);
            Assert.Contains("[Debug] Spawn key only works inside a level.", Log);

            GameManager.gameMode = 1;
            PhotonNetwork.IsMasterClient = false;
            Input.Press(KeyCode.F4);
            Run(1f);
            Assert.Contains("[Debug] Only the host can spawn the Mannequin.", Log);

            PhotonNetwork.IsMasterClient = true;
            Level();
            // Presses 0.3 s apart spawn one copy and never bring it, so a bring needs a longer
            // pause between presses.
            Input.Press(KeyCode.F4);
            Run(0.3f);
            Input.Press(KeyCode.F4);
            Run(0.3f);
            Assert.Equal(1, Count(Log, "[Debug] Mannequin spawned at"));
            Assert.DoesNotContain("brought to", Log);
        }

        [Fact]
        public void On_spawn_it_is_whole_moved_to_a_quiet_point_and_hunts_after_two_seconds()
        {
            Load();
            var player = Level();
            var ai = Mannequin;
            // The spawn log and the spawn sound report the same position.
            Assert.Contains("[Mannequin] Spawned at " + Sound.Played.Single(p => p.sound == Sounds.Spawn).position, Log);
            Assert.True(Vector3.Distance(Body(ai).position, player.transform.position) >= 15f);
            Run(1.9f);
            Assert.Equal(MannequinAI.State.Spawn, ai.state);
            Run(0.2f);
            Assert.Contains("[Mannequin] Spawn -> Hunt", Log);

            var parent = ai.GetComponentInParent<EnemyParent>();
            // Despawning, hiding the head and spawning again brings the head back and restarts the
            // Spawn state.
            parent.Despawn();
            var head = parent.transform.GetComponentsInChildren<Transform>(true).First(t => t.name == "head");
            head.gameObject.SetActive(false);
            parent.Spawn();
            Assert.True(head.gameObject.activeSelf);
            Assert.Equal(MannequinAI.State.Spawn, ai.state);
        }

        [Fact]
        public void Its_name_follows_the_language_setting_or_the_games_locale()
        {
            Settings("[Language]\nLanguage = de\n");
            Load();
            Level();
            Run(1.5f);
            Assert.Equal("Gliederpuppe", Mannequin.GetComponentInParent<EnemyParent>().enemyName);

            Settings("[Language]\nLanguage = Auto\n");
            Load();
            // With Auto, the name follows the selected game locale and updates during play.
            LocalizationSettings.SelectedLocale = Locale.CreateLocale("zh_TW");
            Run(1.5f);
            Assert.Equal("木頭人", Mannequin.GetComponentInParent<EnemyParent>().enemyName);
            LocalizationSettings.SelectedLocale = Locale.CreateLocale("es-MX");
            Run(1.5f);
            Assert.Equal("Maniquí", Mannequin.GetComponentInParent<EnemyParent>().enemyName);
        }

        /// <summary>
        /// Regional codes fold to a shipped language: Traditional Chinese to zh-Hant, Latin
        /// American Spanish to es-419, Brazilian Portuguese kept as is, other regions to their base
        /// code. Unshipped, malformed or null codes fall back to en, and an underscore works as a
        /// separator.
        /// </summary>
        [Theory]
        [InlineData("zh_TW", "zh-Hant")]
        [InlineData("zh-CN", "zh-Hans")]
        [InlineData("es-MX", "es-419")]
        [InlineData("es-ES", "es")]
        [InlineData("pt-BR", "pt-BR")]
        [InlineData("pt-PT", "pt")]
        [InlineData("de-AT", "de")]
        [InlineData("nl", "en")]
        [InlineData("x", "en")]
        [InlineData(null, "en")]
        public void Locale_codes_normalize_to_the_shipped_languages(string code, string expected)
        {
            Assert.Equal(expected, Lang.Normalize(code));
        }
    }
}
