using System;
using System.Collections;
using Rentetor.Tools.Localization;
using Rentetor.ValleLia.TacticMap;
using UnityEngine;

namespace Rentetor.ValleLia.Fx
{
    /// <summary>
    /// Visual effects. Nothing is drawn: each one logs a line saying what plays.
    /// </summary>
    [Serializable]
    public class FxHandle
    {
        public FxAnimationEffect Get(Vector3 position, bool loop, int sortingOrder, string sortingLayerName, Material material)
        {
            return new FxAnimationEffect($"effect at ({position.x},{position.y}) on {sortingLayerName}:{sortingOrder}");
        }
    }

    public class FxAnimationEffect
    {
        internal readonly string description;

        internal FxAnimationEffect(string description) => this.description = description;

        [Serializable]
        public class Config
        {
        }
    }

    public static class FxPlayer
    {
        public static IEnumerator Play(FxAnimationEffect fx)
        {
            Debug.Log($"[fx] {fx.description} plays");
            yield break;
        }
    }

    public static class CharacterFeedback
    {
        public static IEnumerator Feedback(LocalizedStringHandler text, CharacterInstance character)
        {
            Debug.Log($"[feedback] text over {character.name}");
            yield break;
        }
    }
}
