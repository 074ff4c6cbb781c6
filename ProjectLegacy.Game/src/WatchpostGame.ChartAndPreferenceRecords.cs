using System.Collections.Generic;
using System.Runtime;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace ProjectLegacy.Game;

public sealed partial class WatchpostGame : Microsoft.Xna.Framework.Game
{
    // Cached chart texture together with the explored count, door serial and survey flag it was drawn from.
    private sealed record ChartCache(Texture2D? Texture, int Explored, int DoorSerial, bool Survey);

    // A local-play choice: a labelled id with an optional region and creature.
    private sealed record TesterEntry(string Label, string Id, int Region = -1, int Creature = -1);

    // Persistent interface preferences.
    private sealed record ClientPreferences(bool Muted, float Effects, float Ambience, float Music, int Zoom, bool Vsync,
        bool FastDrop, bool FastDestroy, Dictionary<string, Keys> Keys, bool FastRareSell = false);
}
