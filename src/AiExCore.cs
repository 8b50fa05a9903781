/*
 * Declares an enum with four fallback strategy options and a NodeScorer delegate that maps a Node
 * to an integer score.
 */
using Rentetor.ValleLia.Pathfinding;
using Rentetor.ValleLia.TacticMap;
using Rentetor.Tools;
using UnityEngine;
using Extensions = Rentetor.Tools.Extensions;

namespace Rentetor.ValleLia.AI
{
    public enum EDelayedHitFallbackStrategy
    {
        Default,
        Barycentre,
        OffsetFromMaxRange,
        None
    }

    
    public delegate int NodeScorer(Node node);
}
