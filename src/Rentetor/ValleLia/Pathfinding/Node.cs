using System.Collections.Generic;
using Rentetor.ValleLia.TacticMap;
using UnityEngine;

namespace Rentetor.ValleLia.Pathfinding
{
    public enum EDirection
    {
        None,
        Unspecified,
        Up,
        Right,
        Down,
        Left
    }

    /// <summary>
    /// A map tile: grid coordinates, an altitude, and the map it belongs to.
    /// </summary>
    public class Node
    {
        /// <summary>
        /// What Distance gives for a missing node: farther than any tile of a map.
        /// </summary>
        public const int FarDistance = 10000;

        public readonly int x;
        public readonly int y;

        public Node(TacticMapGraph map, int x, int y, int altitude = 0)
        {
            Map = map;
            this.x = x;
            this.y = y;
            Altitude = altitude;
        }

        public TacticMapGraph Map { get; }
        public int Altitude { get; set; }

        public Vector3 Position => new Vector3(x, y, Altitude);

        public bool Blocked => Map.IsBlocked(this);

        public int GetAltitude() => Altitude;

        public int Distance(Node other)
        {
            return other == null ? FarDistance : System.Math.Abs(other.x - x) + System.Math.Abs(other.y - y);
        }

        public bool HasSameElevation(Node other) => other != null && other.Altitude == Altitude;

        public bool IsAligned(Node other) => other != null && (other.x == x || other.y == y);

        public Vector3Int Vector(Node other) => new Vector3Int(other.x - x, other.y - y, other.Altitude - Altitude);

        /// <summary>
        /// The facing along the larger of the two offsets; a horizontal facing wins a tie, and a
        /// target on this tile gives None.
        /// </summary>
        public EDirection DirectionToNotAligned(Node target)
        {
            int dx = target.x - x;
            int dy = target.y - y;
            if (dx == 0 && dy == 0) return EDirection.None;
            if (System.Math.Abs(dx) >= System.Math.Abs(dy)) return dx > 0 ? EDirection.Right : EDirection.Left;
            return dy > 0 ? EDirection.Up : EDirection.Down;
        }

        /// <summary>
        /// The element of nodes nearest reference; the first one wins a tie.
        /// </summary>
        public Node GetClosestInRange(Node reference, List<Node> nodes)
        {
            Node closest = null;
            foreach (Node node in nodes)
            {
                if (node != null && (closest == null || node.Distance(reference) < closest.Distance(reference)))
                {
                    closest = node;
                }
            }
            return closest;
        }

        public override string ToString() => $"({x},{y})";
    }

    /// <summary>
    /// A walked tile sequence: the start tile, then every step.
    /// </summary>
    public class Path
    {
        public List<Node> Nodes { get; } = new List<Node>();
    }
}

namespace Rentetor.ValleLia.Pathfinding.Data
{
}

namespace Rentetor.ValleLia.Graphs.Data
{
}
