// Replacement for the maker's toolkit audio and localisation: nothing is played or translated, one
// line is logged saying what would play.
using System;
using UnityEngine;

namespace Rentetor.Tools.Audio
{
    public class AudioPlayer : ScriptableObject
    {
    }

    public class AudioEvent : ScriptableObject
    {
    }

    public static class AudioPlayerExtension
    {
        public static void SafePlay(this AudioPlayer player, AudioEvent audioEvent, Transform source)
        {
            if (player == null) return;
            Debug.Log($"[audio] {audioEvent?.name} plays at {source?.name}");
        }
    }
}

namespace Rentetor.Tools.Localization
{
    [Serializable]
    public class LocalizedStringHandler
    {
    }
}
