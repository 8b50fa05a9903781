/*
 * Runs one enemy turn per AI sheet, chosen by each unit's sheet field, and checks the moves,
 * attacks, statuses, mines and delayed hits that turn leaves behind. Most scenarios come from
 * Turn.Play, which loads the map with players P and Q, Q at 3 hp, and plays the turn at once. The
 * BazookaSoldier test loads first so it can query the table on a context before the full turn.
 * Tests using Equal pin the whole output in order, while Contains allows other lines.
 */
using System.Linq;
using Rentetor.ValleLia.AI;
using Rentetor.ValleLia.TacticMap;
using ValleLia.Example;
using Xunit;

namespace ValleLia.Tests
{
    /// <summary>
    /// One turn a sheet, through AiTable as the game joins it.
    /// </summary>
    public class SheetTests
    {
        [Fact]
        public void Rifleman_WalksToATileInRangeThenShoots()
        {
            // R starts at (5,0) and stops three steps on at (2,0), two tiles from P, which is the
            // rifle's maximum range.
            Scenario s = Turn.Play("""["P....R.."]""", """ "R": { "side": "enemy", "sheet": "Rifleman", "weapons": ["rifle"] } """);
            Assert.Equal(new[] { "R(5,0) moves to (2,0), 3 steps", "R(2,0) attacks (0,0) with rifle: area [(0,0)], targets [P(0,0)]" }, s.output);
        }

        [Fact]
        public void GrenadSoldier_ThrowsWhereTheAreaHitsPlayersFromItsPlace()
        {
            Scenario s = Turn.Play("""["P.Q...G"]""", """ "G": { "side": "enemy", "sheet": "GrenadSoldier", "weapons": ["grenade"] } """);
            // From (6,0) the grenade's range of 4 ends at (2,0), where Q stands, so G stays and
            // hits Q while P, six tiles off, is left out.
            Assert.Equal(new[] { "G(6,0) stays", "G(6,0) attacks (2,0) with grenade: area [(2,0) (3,0) (1,0)], targets [Q(2,0)]" }, s.output);
        }

        [Fact]
        public void Mortar_QueuesADelayedHitOnAPlayerInRange()
        {
            Scenario s = Turn.Play("""["P....O"]""", """ "O": { "side": "enemy", "sheet": "Mortar", "move": 0, "weapons": ["mortar"] } """);
            // P is five tiles away, inside the mortar's range of 2 to 6; the mortar reports a
            // queued hit instead of an attack, and exactly one hit lands in the queue.
            Assert.Contains("O(5,0) queues a delayed hit on (0,0) covering [(0,0)]", s.output);
            Assert.Contains("O(5,0) does not attack", s.output);
            Assert.Single(s.delayedHits.Hits);
        }

        [Fact]
        public void BazookaSoldier_AttacksFromItsPlaceWithoutAPriorPath()
        {
            Scenario s = Turn.Load("""["P....B"]""", """
                "B": { "side": "enemy", "sheet": "BazookaSoldier", "weapons": ["bazooka", "handgun"],
                       "fields": { "_attacksBeforeMoving": true, "_missileLauncherSystem": "launcher", "_handgunSystem": "handgun" } }
                """);
            AiExecutionContext context = s.CreateContext(s.Unit("B"));
            // With _attacksBeforeMoving set, AttacksBeforeMoving reports true for B.
            Assert.True(s.table.AttacksBeforeMoving(context.agent));
            Scenario.Run(s.table.ComputeAttack(context));
            // After ComputeAttack has run, the chosen attack's pivot is P's own node instance,
            // found with no path computed first.
            Assert.Same(s.Unit("P").CurrentNode, context.attack.Pivot);

            s.RunEnemyTurn();
            // In the full turn the attack line comes before the stay line, the reverse of the
            // sheets that move first.
            Assert.Equal(new[] { "B(5,0) attacks (0,0) with bazooka: area [(0,0)], targets [P(0,0)]", "B(5,0) stays" }, s.output);
        }

        [Fact]
        public void ShieldSoldier_ShieldsItselfAndStandsBesideTheAllyToProtect()
        {
            Scenario s = Turn.Play("""["P......", "...A..S"]""", """
                "S": { "side": "enemy", "sheet": "ShieldSoldier", "weapons": ["rifle"], "fields": { "_gun": "rifle", "_status": "shielded" } },
                "A": { "side": "enemy", "weapons": ["rifle"] }
                """);
            // S at (6,0) stops on (4,0), next to A at (3,0), and ends the turn with exactly one
            // status, shielded.
            Assert.Contains("S(6,0) moves to (4,0), 2 steps", s.output);
            Assert.Equal("shielded", s.Unit("S").Statuses.Single().name);

            // B stands one step past S's reach and nearer the player than A, so S heads for B.
            s = Turn.Play("""["S...B..P", ".A......"]""", """
                "S": { "side": "enemy", "sheet": "ShieldSoldier", "weapons": ["rifle"], "fields": { "_gun": "rifle", "_status": "shielded" } },
                "A": { "side": "enemy", "weapons": ["rifle"] }, "B": { "side": "enemy", "weapons": ["rifle"] }
                """);
            Assert.Contains("S(0,1) moves to (3,1), 3 steps", s.output);
        }

        [Fact]
        public void MineLayer_LaysAMineAlignedWithAnAlly()
        {
            Scenario s = Turn.Play("""[".......", "P....L.", "..A...."]""", """
                "L": { "side": "enemy", "sheet": "MineLayer", "weapons": ["mine"] }, "A": { "side": "enemy", "weapons": ["rifle"] }
                """);
            Assert.Contains("L(6,0) aims a dummy attack at (5,0) with mine: area [(5,0)], targets []", s.output);
            Assert.Equal("(5,0)", s.Mines.Single().ToString());
            // The mine at (5,0) shares y=0 with A at (2,0), one tile from L's aiming tile (6,0),
            // the mine's only range.
            Assert.Equal(s.Mines.Single().y, s.Unit("A").CurrentNode.y);
        }

        [Fact]
        public void NativeSpear_WalksToTheBestTileAndSpearsThePlayer()
        {
            Scenario s = Turn.Play("""["P....X.."]""", """ "X": { "side": "enemy", "sheet": "NativeSpear", "weapons": ["spear"] } """);
            // (2,0) is two tiles from P, the spear's maximum range, and the two-tile area runs
            // from the pivot to (1,0).
            Assert.Equal(new[] { "X(5,0) moves to (2,0), 3 steps", "X(2,0) attacks (0,0) with spear: area [(0,0) (1,0)], targets [P(0,0)]" }, s.output);
        }

        [Fact]
        public void NativeTorch_BurnsTheFirstTargetItCanReach()
        {
            Scenario s = Turn.Play("""["Q.P...T"]""", """ "T": { "side": "enemy", "sheet": "NativeTorch", "weapons": ["spear"] } """);
            // T stops on (4,0), two tiles from P at (2,0), and spears P while Q at (0,0) is left
            // untouched.
            Assert.Equal(new[] { "T(6,0) moves to (4,0), 2 steps", "T(4,0) attacks (2,0) with spear: area [(2,0) (3,0)], targets [P(2,0)]" }, s.output);
        }

        [Fact]
        public void NativeAxe_MovesNextToThePlayerAndStrikes()
        {
            Scenario s = Turn.Play("""["P...A"]""", """ "A": { "side": "enemy", "sheet": "NativeAxe", "weapons": ["knife"] } """);
            // The knife's range is exactly 1, so A has to end adjacent to P, on (1,0).
            Assert.Equal(new[] { "A(4,0) moves to (1,0), 3 steps", "A(1,0) attacks (0,0) with knife: area [(0,0)], targets [P(0,0)]" }, s.output);
        }

        [Fact]
        public void ArabianFighter_AttacksFromATileAlignedWithItsTarget()
        {
            Scenario s = Turn.Play("""["P....", ".....", "...F."]""", """ "F": { "side": "enemy", "sheet": "ArabianFighter", "weapons": ["spear"] } """);
            CharacterInstance fighter = s.Unit("F");
            // Only alignment and the target tile are checked, leaving the fighter's exact end tile
            // open.
            Assert.True(fighter.CurrentNode.IsAligned(s.Unit("P").CurrentNode));
            Assert.Contains(s.output, l => l.StartsWith($"F{fighter.CurrentNode} attacks (0,2)"));
        }

        [Fact]
        public void ArabianBerserker_MovesToTheOriginOfItsBestAttack()
        {
            Scenario s = Turn.Play("""["Q...P..H"]""", """ "H": { "side": "enemy", "sheet": "ArabianBerserker", "weapons": ["spear"] } """);
            // H moves a single step to (6,0), from where the spear's reach of 2 meets P at (4,0);
            // Q at (0,0) stays out of reach.
            Assert.Equal(new[] { "H(7,0) moves to (6,0), 1 steps", "H(6,0) attacks (4,0) with spear: area [(4,0) (5,0)], targets [P(4,0)]" }, s.output);
        }

        [Fact]
        public void SarubiaTank_MovesThenTurnsToFireAtThePlayer()
        {
            Scenario s = Turn.Play("""["P.....", "......", "....K."]""", """
                "K": { "side": "enemy", "sheet": "SarubiaTank", "weapons": ["tankgun"], "fields": { "_attacksBeforeMoving": true } }
                """);
            // K ends on (3,2), three tiles from P at (0,2), the tankgun's maximum range, and turns
            // Left before firing along that row.
            Assert.Equal(new[] { "K(4,0) moves to (3,2), 3 steps", "K(3,2) turns Left", "K(3,2) attacks (0,2) with tankgun: area [(0,2)], targets [P(0,2)]" }, s.output);
        }

        [Fact]
        public void DicokkaTank_ApproachesWhenItHasNoAttackFromItsPlace()
        {
            Scenario s = Turn.Play("""["P...D"]""", """ "D": { "side": "enemy", "sheet": "DicokkaTank", "weapons": ["tankgun"] } """);
            // D at (4,0) is four tiles from P, one beyond the tankgun's range of 3, and it moves
            // all the way to (1,0), not just to (3,0).
            Assert.Equal(new[] { "D(4,0) moves to (1,0), 3 steps", "D(1,0) attacks (0,0) with tankgun: area [(0,0)], targets [P(0,0)]" }, s.output);
        }

        [Fact]
        public void BradleyTank_MarksTheProvokerAndLocksAHitOnIt()
        {
            Scenario s = Turn.Load("""["P...C", "Q...."]""", """ "C": { "side": "enemy", "sheet": "BradleyTank", "move": 0, "weapons": ["cannon"] } """);
            s.provoker = s.Unit("Q");
            s.RunEnemyTurn();
            // Q, not P, is the provoker, and both the locked hit and the mark go to Q even though
            // P shares C's row.
            Assert.Contains("C(4,1) queues a delayed hit locked on Q(0,0)", s.output);
            Assert.Contains("Q(0,0) gains status delayedHitTargetStatus", s.output);
            Assert.Same(s.Unit("Q"), s.delayedHits.Hits.Single().Target);
        }

        [Fact]
        public void RebelTower_MarksAtMostItsMaximumOfLivingPlayers()
        {
            Scenario s = Turn.Play("""["P...Y", "Q...."]""", """ "Y": { "side": "enemy", "sheet": "RebelTower", "move": 0, "weapons": ["cannon"], "fields": { "_maxTargets": 1 } } """);
            // With _maxTargets at 1 a single hit is queued; the test reads back whichever player
            // it targets and checks that player alone carries a status.
            CharacterInstance target = s.delayedHits.Hits.Single().Target;
            Assert.Contains($"{Scenario.Label(target)} gains status delayedHitTargetStatus", s.output);
            Assert.Single(s.map.Characters, c => c.Statuses.Any());
        }

        [Fact]
        public void Fanatic_GoesForTheLowestHpPlayer()
        {
            Scenario s = Turn.Play("""["P.Q...E"]""", """ "E": { "side": "enemy", "sheet": "Fanatic", "weapons": ["knife"] } """);
            // Q, at 3 hp, is chosen over P: E stops on (3,0) beside Q and knifes it.
            Assert.Equal(new[] { "E(6,0) moves to (3,0), 3 steps", "E(3,0) attacks (2,0) with knife: area [(2,0)], targets [Q(2,0)]" }, s.output);

            // The lowest hp player is out of reach, but a later one can be hit from here.
            s = Turn.Play("""["Q....PE", "......."]""", """ "E": { "side": "enemy", "sheet": "Fanatic", "weapons": ["knife"] } """);
            Assert.Equal(new[] { "E(6,1) stays", "E(6,1) attacks (5,1) with knife: area [(5,1)], targets [P(5,1)]" }, s.output);
        }

        [Fact]
        public void Mummy_AttacksALivingMiner()
        {
            Scenario s = Turn.Play("""["P.....", "....mM"]""", """ "M": { "side": "enemy", "sheet": "Mummy", "weapons": ["knife"] } """);
            // The miner at (4,0), next to M, is struck, while P at (0,1) is ignored.
            Assert.Equal(new[] { "M(5,0) stays", "M(5,0) attacks (4,0) with knife: area [(4,0)], targets [miner(4,0)]" }, s.output);
        }

        [Fact]
        public void GatlingSoldier_FiresAtThePlayerItMovedFor()
        {
            Scenario s = Turn.Play("""["P......N"]""", """ "N": { "side": "enemy", "sheet": "GatlingSoldier", "weapons": ["minigun"] } """);
            // N ends on (4,0), four tiles from P, the minigun's maximum range.
            Assert.Contains(s.output, l => l.StartsWith("N(4,0) attacks (0,0) with minigun"));
        }

        [Fact]
        public void Supporter_InitLocksTheDirectionAndDoesNothingElse()
        {
            Scenario s = Turn.Play("""["P...U"]""", """ "U": { "side": "enemy", "sheet": "Supporter", "weapons": ["knife"], "fields": { "_lockDirection": true } } """);
            Assert.True(s.Unit("U").DirectionLocked);
            // Besides locking its facing, U neither moves nor attacks, although P is only four
            // tiles away.
            Assert.Equal(new[] { "U(4,0) locks its facing", "U(4,0) stays", "U(4,0) does not attack" }, s.output);
        }

    }
}
