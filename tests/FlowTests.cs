/*
 * Runs enemy turns on small text maps and checks the AI table's dispatch, the mine layers'
 * takeover of the turn, the command-line start, path walking and attack scoring. Each test builds
 * a Scenario from map rows and a JSON fragment that gives each letter a side and optionally an AI
 * sheet, movement, weapons and field overrides. Turn.Load only builds it, while Turn.Play returns
 * it with the enemy turn already run, whose printed lines are then read from s.output. The last
 * map string is row y = 0 and characters are x, so in ["P.E"] P stands at (0,0) and E at (2,0).
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Rentetor.ValleLia.AI;
using Rentetor.ValleLia.AI.Sheets;
using Rentetor.ValleLia.Pathfinding;
using Rentetor.ValleLia.TacticMap;
using Rentetor.ValleLia.TacticMap.Path;
using UnityEngine;
using ValleLia.Example;
using Xunit;

namespace ValleLia.Tests
{
    /// <summary>
    /// The table, the flow post-processor, the start, and the map's walking and scoring.
    /// </summary>
    public class FlowTests
    {
        [Fact]
        public void AiTable_DispatchesToTheMappedSheetAndGivesTheBaseTableOtherwise()
        {
            // Load builds the scenario without running a turn; on the single row, P is at (0,0), E
            // at (2,0) and R at (4,0), and only R's entry names an AI sheet.
            Scenario s = Turn.Load("""["P.E.R"]""", """
                "R": { "side": "enemy", "sheet": "Rifleman", "weapons": ["rifle"] }, "E": { "side": "enemy", "weapons": ["rifle"] }
                """);
            CharacterInstance rifleman = s.Unit("R"), other = s.Unit("E");
            // The table maps R's enemy sheet to the Rifleman AI sheet read from the scenario,
            // while E's enemy sheet and null both give null.
            Assert.Same(s.aiSheets['R'], s.table.GetAiSheet(rifleman.EnemySheet));
            Assert.Null(s.table.GetAiSheet(other.EnemySheet));
            Assert.Null(s.table.GetAiSheet(null));

            // For an agent with no mapped AI sheet, the table's own ComputePath and BeforeMove
            // routines end on their first MoveNext, so nothing is planned for E.
            AiExecutionContext context = s.CreateContext(other);
            IEnumerator routine = s.table.ComputePath(context);
            Assert.False(routine.MoveNext());
            Assert.False(s.table.BeforeMove(context).MoveNext());

            // Mapping E's enemy sheet to the Rifleman AI sheet at run time is enough for E to
            // attack P from (2,0), with the rifle's single-cell area on P's cell.
            s.table.SetAiSheet(other.EnemySheet, s.aiSheets['R']);
            s.RunEnemyTurn();
            Assert.Contains("E(2,0) attacks (0,0) with rifle: area [(0,0)], targets [P(0,0)]", s.output);
        }

        [Fact]
        public void AiTable_EnemyWithoutSheetNeitherMovesNorAttacks()
        {
            // With no AI sheet, E neither moves nor attacks, and the turn prints exactly these two
            // lines.
            Scenario s = Turn.Play("""["P.E"]""", """ "E": { "side": "enemy", "weapons": ["rifle"] } """);
            Assert.Equal(new[] { "E(2,0) stays", "E(2,0) does not attack" }, s.output);
        }

        /// <summary>
        /// Shared JSON entry: each L is an enemy with the MineLayer AI sheet, a move of 2 and a
        /// mine as weapon.
        /// </summary>
        private const string MineLayers = """ "L": { "side": "enemy", "sheet": "MineLayer", "move": 2, "weapons": ["mine"] } """;

        [Fact]
        public void MineLayerSuicide_AllMineLayersLayTheirMinesAndDie()
        {
            Scenario s = Turn.Play("""["P.......", "...L....", "......L."]""", MineLayers);
            // Lines before the takeover line belong to the ordinary turn; with two L units on the
            // map, the takeover must add 2 * 3 = 6 mines to those and leave every enemy dead.
            int minesOfTheTurn = s.output.TakeWhile(l => !l.EndsWith("takes over the turn")).Count(l => l.StartsWith("mine laid"));
            Assert.Contains("MineLayerSuicideFlowPostProcessor takes over the turn", s.output);
            Assert.Equal(minesOfTheTurn + 2 * 3, s.Mines.Count());
            Assert.All(s.enemies.Instances, l => Assert.True(l.IsDead));
        }

        [Theory]
        [InlineData("""["P.......", "...L....", "......A."]""")]
        [InlineData("""["P.......", "...L....", "......b."]""")]
        public void MineLayerSuicide_LeavesTheTurnAloneWithAnotherEnemyOrABoss(string map)
        {
            // The second case puts 'b' where the first puts the rifle enemy A; in both, the
            // takeover must not happen and no enemy may die.
            Scenario s = Turn.Play(map, MineLayers + """, "A": { "side": "enemy", "weapons": ["rifle"] } """);
            Assert.DoesNotContain("MineLayerSuicideFlowPostProcessor takes over the turn", s.output);
            Assert.DoesNotContain(s.enemies.Instances, l => l.IsDead);
        }

        [Fact]
        public void Start_PrintsTheDecisionsOfAScenarioFile()
        {
            StringWriter output = new StringWriter();
            TextWriter console = Console.Out;
            // Main's output is captured here and restored in finally, so the redirection does not
            // leak into other tests even when Main throws.
            Console.SetOut(output);
            try
            {
                // Exit code 0 is the success case; FindScenario locates the file from the build
                // output.
                Assert.Equal(0, Program.Main(new[] { FindScenario("artillery.json") }));
            }
            finally
            {
                Console.SetOut(console);
            }
            Assert.Contains("C(8,3) queues a delayed hit locked on P(1,5)", output.ToString());
            Assert.Contains("final map:", output.ToString());
        }

        [Fact]
        public void Start_PrintsAnAttackChosenBeforeMovingFirstAndAUnitThatCannotMoveStays()
        {
            // N is at (3,1) with P just above it at (3,2); the _attacksBeforeMoving override is
            // expected to put the attack line ahead of the two-step move to (1,1).
            Scenario gatling = Turn.Play("""["...P...", "...N...", "......."]""",
                """ "N": { "side": "enemy", "sheet": "GatlingSoldier", "move": 2, "weapons": ["minigun"], "fields": { "_attacksBeforeMoving": true } } """);
            Assert.Equal(new[] { "N(3,1) attacks (3,2) with minigun: area [(3,2)], targets [P(3,2)]", "N(3,1) moves to (1,1), 2 steps" }, gatling.output);

            // With a move of 0 and P ten cells away at (0,0), B stays at (10,0) and attacks
            // nothing.
            Scenario stuck = Turn.Play("""["P.........B"]""",
                """ "B": { "side": "enemy", "sheet": "BazookaSoldier", "move": 0, "weapons": ["bazooka"], "fields": { "_missileLauncherSystem": "launcher" } } """);
            Assert.Equal(new[] { "B(10,0) stays", "B(10,0) does not attack" }, stuck.output);
        }

        [Fact]
        public void Start_GivesTheUsageErrorForAMissingFile()
        {
            StringWriter error = new StringWriter();
            TextWriter console = Console.Error;
            Console.SetError(error);
            try
            {
                // A file that does not exist gives exit code 2 and the usage text at the start of
                // standard error.
                Assert.Equal(2, Program.Main(new[] { "no-such-scenario.json" }));
            }
            finally
            {
                Console.SetError(console);
            }
            Assert.StartsWith(Program.Usage, error.ToString());
        }

        [Fact]
        public void Walking_GoesAroundAnObstacleAndIsTrimmedToTheMovement()
        {
            // Walls stand at (2,2) and (2,1), so the only way past column 2 is (2,0), four steps
            // from R at (5,1); three more reach the goal (0,1), hence a distance of 7.
            Scenario s = Turn.Load("""["P.#....", "..#..R.", "......."]""", """ "R": { "side": "enemy", "sheet": "Fanatic", "move": 4, "weapons": ["knife"] } """);
            CharacterInstance agent = s.Unit("R");
            PathContext path = ScriptableObject.CreateInstance<PathFactory>().CreatePath(s.map, agent, s.map.GetNode(0, 1));
            Assert.Equal(7, path.Distance);
            // Trim cuts the path to R's move of 4, and every shortest path has (2,0) as its fourth
            // step, so that is where it ends.
            path.Trim();
            Assert.Equal(s.map.GetNode(2, 0), path.Target);
            // The start cell is left out of this check since R stands on it.
            Assert.DoesNotContain(path.path.Nodes, n => n.Blocked && n != agent.CurrentNode);
            // A blocked goal, the wall cell (2,1), gives null rather than a path.
            Assert.Null(ScriptableObject.CreateInstance<PathFactory>().CreatePath(s.map, agent, s.map.GetNode(2, 1)));

            s.RunEnemyTurn();
            Assert.Contains("R(5,1) moves to (2,0), 4 steps", s.output);
        }

        [Fact]
        public void GetPathToAgent_KeepsToTheTargetsAltitudeUnlessAllowed()
        {
            // P's cell is '.', while (1,0) and (0,1) beside it are '1'; without the sixth argument
            // set no path comes back, and with it the path ends on (1,0).
            Scenario s = Turn.Load("""["1...", "P1.R"]""", """ "R": { "side": "enemy", "weapons": ["knife"] } """);
            CharacterInstance agent = s.Unit("R");
            Node target = s.Unit("P").CurrentNode;
            PathFactory paths = ScriptableObject.CreateInstance<PathFactory>();
            UnitsRangeCache ranges = ScriptableObject.CreateInstance<UnitsRangeCache>();
            AiPathHelper.ClearCache();
            Assert.Null(AiPathHelper.GetPathToAgent(s.map, paths, ranges, agent, target, false, false));
            Assert.Equal(s.map.GetNode(1, 0), AiPathHelper.GetPathToAgent(s.map, paths, ranges, agent, target, true, false).Target);
        }

        [Fact]
        public void ShortestPath_SortsAnUnreachableNodeLast()
        {
            Scenario s = Turn.Load("""["R#.", "..."]""", """ "R": { "side": "enemy", "weapons": ["knife"] } """);
            CharacterInstance agent = s.Unit("R");
            PathFactory paths = ScriptableObject.CreateInstance<PathFactory>();
            AiPathHelper.ClearCache();
            List<Node> nodes = new List<Node> { s.map.GetNode(1, 1), s.map.GetNode(2, 1) };
            Dictionary<Node, PathContext> found = nodes.ToDictionary(n => n, n => AiPathHelper.GetPath(s.map, paths, agent, n));
            Assert.Null(found[nodes[0]]);
            // GetShortestPath gives a comparer over the found paths; (1,1) is the wall and has a
            // null path, so the sort puts (2,1) first.
            nodes.Sort(AiPathHelper.GetShortestPath(agent.CurrentNode, found));
            Assert.Equal(s.map.GetNode(2, 1), nodes[0]);
        }

        [Fact]
        public void AttackScore_RewardsTheTargetAndPlayersAndPunishesAlliesAndSelf()
        {
            // Row 0 holds P at 0, Q at 1, the rifle enemy A at 2, an empty cell at 3 and the
            // grenadier G at 4, so each pivot passed to Score is a column of that row.
            Scenario s = Turn.Load("""["PQA.G"]""", """ "G": { "side": "enemy", "weapons": ["grenade"] }, "A": { "side": "enemy", "weapons": ["rifle"] } """);
            AiExecutionContext context = s.CreateContext(s.Unit("G"));
            AttackFactory attacks = ScriptableObject.CreateInstance<AttackFactory>();
            // Builds G's attack from its current cell against pivot (pivot, 0) and scores it for
            // the given target node, which may be null.
            int Score(int pivot, Node target) => context.Node_GetAttackScore(attacks.CreateAttack(s.map, context.agent, context.agent.CurrentNode, s.map.GetNode(pivot, 0)), target);

            Node p = s.Unit("P").CurrentNode, q = s.Unit("Q").CurrentNode;
            Assert.Equal(4, Score(0, q));
            Assert.Equal(3, Score(1, p));
            Assert.Equal(1, Score(1, null));
            Assert.Equal(-32, Score(3, null));
            // mindControlled and then a provoker are set on the same context, so each later assert
            // runs with the earlier changes still in place and their order matters.
            context.mindControlled = true;
            Assert.Equal(-2, Score(3, null));
            context.provoker = s.Unit("P");
            Assert.Equal(-1, Score(2, q));
        }

        private static string FindScenario(string name)
        {
            // Climbs from the test binary's folder to the first parent that holds
            // example/scenarios, so the file is found wherever the build output sits.
            DirectoryInfo dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!Directory.Exists(System.IO.Path.Combine(dir.FullName, "example", "scenarios"))) dir = dir.Parent;
            return System.IO.Path.Combine(dir.FullName, "example", "scenarios", name);
        }
    }
}
