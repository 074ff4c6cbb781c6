/*
 * Private nested data types for the game: body-shape values for rigs, sound voices with priority
 * and gain, cursor items, garment templates, attack windups and impacts, soundscape voices and
 * per-conversation chat state.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using ProjectLegacy.Simulation;
using ProjectLegacy.Simulation.Online;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ProjectLegacy.Game;

public sealed partial class WatchpostGame : Microsoft.Xna.Framework.Game
{
    private readonly record struct RigBodyProfile(
        float Neck,
        float Waist,
        float Width,
        int NeckY,
        int WaistY,
        Rectangle Legs);

    private sealed record EffectVoice(
        SoundEffectInstance Instance,
        int Priority,
        float Gain,
        bool Ambience);

    private sealed record CursorItem(string Id, string Source, int Count);
    private sealed record GarmentTemplate(string Atlas, bool Long, Color Tint);
    private sealed record IgnarethWindup(Tile[] Tiles, Tile Origin, Tile Facing, string Attack);
    /// <summary>
    /// An impact keeps its whole windup (tiles, origin, facing, attack) together with the Started
    /// time.
    /// </summary>
    private sealed record IgnarethImpact(IgnarethWindup Windup, double Started);

    /// <summary>
    /// Instance and Music are fixed at construction, while Mix, Gain and Target are public mutable
    /// fields that start at zero until assigned.
    /// </summary>
    private sealed class SoundscapeVoice
    {
        public SoundscapeVoice(SoundEffectInstance instance, bool music)
        {
            Instance = instance;
            Music = music;
        }

        public SoundEffectInstance Instance { get; }
        public bool Music { get; }
        public float Mix;
        public float Gain;
        public float Target;
    }

    private sealed record ReviewedVoiceProfile(
        string Family,
        string CuePrefix,
        bool Idle,
        float Gain,
        double IdleSeconds);

    private sealed class TellConversation
    {
        public readonly List<ChatSignal> Messages = [];
        public bool Dismissed;
        public int Unread;
        public double PulseUntil;
        /// <summary>
        /// Each row holds a head, a body, a tick and an Own flag.
        /// </summary>
        public readonly List<(string Head, string Body, int Tick, bool Own)> Rows = [];
        public int RowsBuilt;
        public int Scroll;
        /// <summary>
        /// Follow is the only field here that starts true; the counters start at zero and Dismissed
        /// starts false.
        /// </summary>
        public bool Follow = true;
        public float LayoutScale;
    }
}
