/*
 * Checks single rules of the enemy AI: each test loads a small JSON scenario, may change a unit,
 * the provoker or the delayed-hit queue, runs one enemy turn and matches the lines written to
 * output. Tests that change state first use Turn.Load and call RunEnemyTurn themselves, while the
 * others use Turn.Play. In those lines x is the map column and y counts rows up from the last map
 * string.
 */
using System.Linq;
using Rentetor.ValleLia.AI;
using Rentetor.ValleLia.Pathfinding;
using Rentetor.ValleLia.TacticMap;
using Rentetor.ValleLia.TacticMap.Attack;
using Rentetor.ValleLia.TacticMap.Path;
using UnityEngine;
using ValleLia.Example;
using Xunit;

namespace ValleLia.Tests
{
    /// <summary>
    /// The rules the sheets' decisions rest on.
    /// </summary>
    public class RuleTests
    {
        [Fact]
        public void Provocation_AnAttackThatMissesTheProvokerIsRefused()
        {
            // Q stands at (0,0), G at (2,0) and P at (8,0); the grenade's range of 0 to 4 reaches
            // Q from G's tile but not P.
            const string map = """["Q.G.....P"]""";
            const string grenadier = """ "G": { "side": "enemy", "sheet": "GrenadSoldier", "weapons": ["grenade"] } """;
            Assert.Contains("G(2,0) attacks (0,0) with grenade: area [(0,0) (1,0)], targets [Q(0,0)]", Turn.Play(map, grenadier).output);

            Scenario provoked = Turn.Load(map, grenadier);
            // Naming P the provoker is the only change from the first run, and G is then expected
            // to make no attack at all rather than hit Q.
            provoked.provoker = provoked.Unit("P");
            provoked.RunEnemyTurn();
            Assert.Contains("G(2,0) does not attack", provoked.output);
        }

        [Fact]
        public void Targets_APlayerInAVehicleCountsOnceAndAnEmptyVehicleEarnsTheBazookaItsBonus()
        {
            Scenario rifle = Turn.Play("""["P.R.V"]""", """ "R": { "side": "enemy", "sheet": "Rifleman", "move": 2, "weapons": ["rifle"] } """,
                """, "V": { "side": "player", "vehicle": true } """);
            Assert.Contains("R(2,0) attacks (0,0) with rifle: area [(0,0)], targets [P(0,0)]", rifle.output);

            Scenario bazooka = new Scenario("""
                { "map": [".....P.v..", "..........", "..........", "..........", ".....B...."],
                  "units": { "P": { "side": "player" },
                             "B": { "side": "enemy", "sheet": "BazookaSoldier", "weapons": ["bazooka"], "fields": { "_missileLauncherSystem": "launcher" } } },
                  "weapons": { "bazooka": { "system": "launcher", "range": [2, 6], "area": [[0, 0], [1, 0], [-1, 0]], "damage": 5, "ammo": 1 } } }
                """);
            bazooka.RunEnemyTurn();
            // A pivot of (6,4) puts P at (5,4) and v at (7,4) under the three-tile area together,
            // where a pivot on P itself would cover only (4,4) to (6,4).
            Assert.Contains(bazooka.output, l => l.StartsWith("B(5,0) attacks (6,4)"));
        }

        [Fact]
        public void MindControl_AMummyUnderItLeavesTheMinersAlone()
        {
            // M, the controlled mummy, starts at (4,3) with P at (7,3) and a miner at (1,3); N
            // starts at (4,1), between a miner at (1,0) and Q at (7,0).
            Scenario s = Turn.Load("""["........", ".m..M..P", "........", "....N...", ".m.....Q"]""", """
                "M": { "side": "enemy", "sheet": "Mummy", "weapons": ["knife"], "mindControlled": true },
                "N": { "side": "enemy", "sheet": "Mummy", "weapons": ["knife"] }
                """);
            s.Unit("P").Hp = s.Unit("Q").Hp = 8;
            s.RunEnemyTurn();
            Assert.Contains(s.output, l => l.StartsWith("M(6,3) attacks (7,3)"));
            Assert.Contains(s.output, l => l.StartsWith("N(1,1) attacks (1,0)"));
        }

        [Fact]
        public void Bazooka_InCooldownSkipsItsTurn()
        {
            Scenario s = Turn.Load("""["P...B"]""", """
                "B": { "side": "enemy", "sheet": "BazookaSoldier", "weapons": ["bazooka", "handgun"],
                       "fields": { "_missileLauncherSystem": "launcher", "_handgunSystem": "handgun", "_handgunFallbackAttack": true } }
                """);
            s.Unit("B").EquippedWeapon.Cooldown = 1;
            s.RunEnemyTurn();
            Assert.Equal(new[] { "B(4,0) stays", "B(4,0) does not attack" }, s.output);
        }

        [Fact]
        public void Bazooka_FallsBackOnTheHandgunWhenTheLauncherCannotHit()
        {
            Scenario s = Turn.Play("""["PB"]""", """
                "B": { "side": "enemy", "sheet": "BazookaSoldier", "weapons": ["bazooka", "handgun"],
                       "fields": { "_attacksBeforeMoving": true, "_missileLauncherSystem": "launcher", "_handgunSystem": "handgun", "_handgunFallbackAttack": true } }
                """);
            // B is one tile from P, below the bazooka's minimum range of 2 but inside the
            // handgun's range of 1 to 2.
            Assert.Contains("B(1,0) attacks (0,0) with handgun: area [(0,0)], targets [P(0,0)]", s.output);
        }

        [Fact]
        public void Gatling_ThatCannotFireStaysAndDoesNotReuseAnotherSoldiersTarget()
        {
            Scenario s = Turn.Load("""["N.P.Q.N"]""", """ "N": { "side": "enemy", "sheet": "GatlingSoldier", "weapons": ["minigun"] } """);
            CharacterInstance second = s.Unit("N", 1);
            second.EquippedWeapon.Cooldown = 1;
            s.RunEnemyTurn();
            // The first soldier takes Q at (4,0); the one on cooldown holds its attack on P at
            // (2,0) instead of reusing Q.
            Assert.Contains(s.output, l => l.StartsWith("N(0,0) attacks (4,0)"));
            Assert.Contains("N(6,0) stays", s.output);
            Assert.Contains(s.output, l => l.StartsWith("N(6,0) holds an attack it cannot fire at (2,0)"));
        }

        [Theory]
        [InlineData("Barycentre", "(5,0)")]
        [InlineData("OffsetFromMaxRange", "(4,0)")]
        [InlineData("Default", "(4,0)")]
        [InlineData("None", null)]
        public void DelayedHits_FallBackAsTheStrategySaysWhenNoPlayerIsInRange(string strategy, string pivot)
        {
            Scenario s = Turn.Play("""["P.........O"]""", $$"""
                "O": { "side": "enemy", "sheet": "Mortar", "move": 0, "weapons": ["mortar"],
                       "fields": { "_fallback": "{{strategy}}", "_offsetFromTargetMaxRange": [-1, 1] } }
                """);
            // (5,0) lies midway between P and O, (4,0) lies six tiles from O, the mortar's maximum
            // range, and None queues nothing, so the pivot reads null.
            Assert.Equal(pivot, s.delayedHits.Hits.SingleOrDefault()?.pivot.ToString());
        }

        [Fact]
        public void StatusCleaning_RemovesAMarkWithoutAPendingHit()
        {
            foreach (bool pending in new[] { false, true })
            {
                Scenario s = Turn.Load("""["M...C", "Q...."]""", """ "C": { "side": "enemy", "sheet": "BradleyTank", "move": 0, "weapons": ["cannon"] } """,
                    """, "M": { "side": "player", "statuses": ["delayedHitTargetStatus"] } """);
                // Queuing a hit from C aimed at M is the only difference between the two runs.
                if (pending) s.delayedHits.Hits.Add(DelayedHit.Pool(s.Unit("C"), s.Unit("M")));
                s.provoker = s.Unit("Q");
                s.RunEnemyTurn();
                // M loses its mark only in the run with no queued hit on it, while Q, the
                // provoker, gains the mark in both runs.
                Assert.Equal(!pending, s.output.Contains("M(0,1) loses status delayedHitTargetStatus"));
                Assert.Contains("Q(0,0) gains status delayedHitTargetStatus", s.output);
            }
        }
    }
}
