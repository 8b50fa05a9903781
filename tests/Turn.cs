using System.Linq;
using Rentetor.ValleLia.TacticMap;
using ValleLia.Example;
using Xunit;

// The AI, its pools, caches and the seeded randomness are static, as in the game: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ValleLia.Tests
{
    /// <summary>
    /// Builds a scenario with the example's loader and runs the example's turn.
    /// </summary>
    internal static class Turn
    {
        public const string Weapons = """
            "weapons": {
              "rifle": { "system": "rifle", "range": [1, 2], "damage": 2, "ammo": 3 },
              "minigun": { "system": "gatling", "range": [1, 4], "damage": 2, "ammo": 9 },
              "grenade": { "system": "grenade", "range": [0, 4], "area": [[0, 0], [1, 0], [-1, 0], [0, 1], [0, -1]], "damage": 3, "ammo": 2 },
              "mortar": { "system": "mortar", "range": [2, 6], "damage": 3, "ammo": 9 },
              "knife": { "system": "melee", "range": [1, 1], "damage": 1, "ammo": 9 },
              "spear": { "system": "melee", "range": [1, 2], "area": [[0, 0], [1, 0]], "damage": 2, "ammo": 9 },
              "bazooka": { "system": "launcher", "range": [2, 6], "damage": 5, "ammo": 1 },
              "handgun": { "system": "handgun", "range": [1, 2], "damage": 1, "ammo": 6 },
              "cannon": { "system": "cannon", "range": [1, 12], "damage": 5, "ammo": 9 },
              "mine": { "system": "mine", "range": [1, 1], "damage": 4, "ammo": 3 },
              "tankgun": { "system": "tankgun", "range": [1, 3], "damage": 4, "ammo": 9 }
            }
            """;

        /// <summary>
        /// A scenario with players P (hp 10) and Q (hp 3) and the given map and enemies.
        /// </summary>
        public static Scenario Load(string map, string enemies, string players = "")
        {
            return new Scenario($$"""
                { "seed": 1, "map": {{map}},
                  "units": { "P": { "side": "player" }, "Q": { "side": "player", "hp": 3, "maxHp": 10 }{{players}}, {{enemies}} },
                  {{Weapons}} }
                """);
        }

        public static Scenario Play(string map, string enemies, string players = "")
        {
            Scenario scenario = Load(map, enemies, players);
            scenario.RunEnemyTurn();
            return scenario;
        }

        public static CharacterInstance Unit(this Scenario scenario, string letter, int index = 0)
        {
            return scenario.map.Characters.Where(c => c.name == letter).ElementAt(index);
        }
    }
}
