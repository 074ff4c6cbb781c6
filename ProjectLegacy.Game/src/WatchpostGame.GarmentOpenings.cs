/*
 * Cuts transparent holes into character rig sprite sheets from hard-coded polygons and then
 * uploads the edited pixels. For each rig that has a texture in campaignArt, it copies the rig's
 * pixel array and clears every pixel whose centre falls inside a polygon. Jacket and head polygons
 * are given per frame and offset into a grid of 384-by-512 cells, four cells per row, while belly
 * polygons are already in sheet coordinates. The result is kept as the texture in openedGarments,
 * its alpha bytes in artworkAlpha and the raw array in rigStagingPixels, after which
 * PrepareArmholeInteriors runs.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using ProjectLegacy.Simulation;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ProjectLegacy.Game;

public sealed partial class WatchpostGame : Microsoft.Xna.Framework.Game
{

    /// <summary>
    /// Rigs are read from campaignArt, so it must be filled before this runs; the texture found
    /// there is overwritten in place by SetData, not replaced.
    /// </summary>
    private void PrepareGarmentOpenings()
    {
        // Each tuple holds a rig key, a frame index and polygon vertices in cell-local pixels. The
        // first two vertices form the top edge and their Y is reset to 0 below, so those Y values
        // never take effect. Entries for one rig need not be adjacent: the last three frame-0
        // entries still join their rigs' groups through GroupBy.
        var jackets = new[]
        {
            ("rig-duskcaller-v11",0,new[]{new Vector2(179,48),new Vector2(239,48),new Vector2(232,71),new Vector2(214,90),new Vector2(197,76)}),
            ("rig-duskcaller-v11",1,new[]{new Vector2(180,49),new Vector2(237,49),new Vector2(244,65),new Vector2(232,90),new Vector2(214,78)}),
            ("rig-duskcaller-v11",7,new[]{new Vector2(137,18),new Vector2(201,18),new Vector2(180,40),new Vector2(153,58),new Vector2(140,43)}),
            ("rig-dawnwoven-v11",0,new[]{new Vector2(178,66),new Vector2(241,66),new Vector2(231,88),new Vector2(212,105),new Vector2(194,89)}),
            ("rig-dawnwoven-v11",1,new[]{new Vector2(190,69),new Vector2(244,69),new Vector2(250,86),new Vector2(246,106),new Vector2(231,105),new Vector2(211,86)}),
            ("rig-dawnwoven-v11",7,new[]{new Vector2(140,18),new Vector2(205,18),new Vector2(183,39),new Vector2(153,58),new Vector2(141,42)}),
            ("rig-sunwarden-v11",0,new[]{new Vector2(147,80),new Vector2(247,80),new Vector2(240,99),new Vector2(222,112),new Vector2(202,124),new Vector2(177,112),new Vector2(158,99)}),
            ("rig-sunwarden-v11",1,new[]{new Vector2(188,80),new Vector2(268,80),new Vector2(282,96),new Vector2(280,114),new Vector2(268,124),new Vector2(243,110),new Vector2(218,99)}),
            ("rig-sunwarden-v11",7,new[]{new Vector2(130,47),new Vector2(231,46),new Vector2(216,61),new Vector2(178,80),new Vector2(146,89),new Vector2(132,74)}),
            ("rig-thornstalker-v11",0,new[]{new Vector2(149,103),new Vector2(251,103),new Vector2(242,124),new Vector2(219,140),new Vector2(202,150),new Vector2(181,135),new Vector2(160,122)}),
            ("rig-thornstalker-v11",1,new[]{new Vector2(184,102),new Vector2(269,102),new Vector2(285,121),new Vector2(287,141),new Vector2(275,151),new Vector2(247,135),new Vector2(219,120)}),
            ("rig-thornstalker-v11",7,new[]{new Vector2(131,52),new Vector2(237,51),new Vector2(216,73),new Vector2(174,94),new Vector2(145,104),new Vector2(132,83)}),
            ("rig-novice-thaumaturge-v14",0,new[]{new Vector2(176,24),new Vector2(244,24),new Vector2(238,48),new Vector2(225,66),new Vector2(209,80),new Vector2(193,61)}),
            ("rig-novice-thaumaturge-v14",1,new[]{new Vector2(187,25),new Vector2(249,25),new Vector2(257,41),new Vector2(256,62),new Vector2(244,80),new Vector2(220,63),new Vector2(200,43)}),
            ("rig-novice-thaumaturge-v14",7,new[]{new Vector2(133,5),new Vector2(208,4),new Vector2(183,29),new Vector2(155,55),new Vector2(146,60),new Vector2(134,39)}),
            ("rig-starweave-v11",0,new[]{new Vector2(179,48),new Vector2(251,48),new Vector2(243,70),new Vector2(228,88),new Vector2(214,99),new Vector2(198,80)}),
            ("rig-starweave-v11",1,new[]{new Vector2(193,49),new Vector2(242,49),new Vector2(253,66),new Vector2(253,84),new Vector2(241,97),new Vector2(224,82),new Vector2(207,64)}),
            ("rig-starweave-v11",7,new[]{new Vector2(146,25),new Vector2(230,25),new Vector2(207,46),new Vector2(172,69),new Vector2(152,57)}),
            ("rig-stormfist-v11",1,new[]{new Vector2(183,82),new Vector2(263,82),new Vector2(277,101),new Vector2(279,145),new Vector2(259,127),new Vector2(220,103)}),
            ("rig-stormfist-v11",7,new[]{new Vector2(134,64),new Vector2(226,61),new Vector2(200,91),new Vector2(170,121),new Vector2(151,136),new Vector2(137,105)}),
            ("rig-novice-wizard-v14",0,new[]{new Vector2(181,34),new Vector2(256,34),new Vector2(250,57),new Vector2(236,75),new Vector2(219,87),new Vector2(203,70),new Vector2(190,51)}),
            ("rig-novice-wizard-v14",1,new[]{new Vector2(190,34),new Vector2(254,37),new Vector2(265,53),new Vector2(265,77),new Vector2(251,89),new Vector2(232,70),new Vector2(212,53)}),
            ("rig-novice-wizard-v14",7,new[]{new Vector2(140,23),new Vector2(235,19),new Vector2(222,43),new Vector2(194,64),new Vector2(167,72),new Vector2(145,55)}),
            ("rig-novice-knight-v14",1,new[]{new Vector2(183,82),new Vector2(259,84),new Vector2(281,98),new Vector2(289,119),new Vector2(283,137),new Vector2(261,124),new Vector2(224,107)}),
            ("rig-novice-knight-v14",7,new[]{new Vector2(129,31),new Vector2(219,27),new Vector2(210,45),new Vector2(180,62),new Vector2(149,74),new Vector2(133,57)}),
            ("rig-novice-martial-artist-v14",1,new[]{new Vector2(165,76),new Vector2(246,81),new Vector2(257,97),new Vector2(256,138),new Vector2(235,118),new Vector2(197,94)}),
            ("rig-novice-martial-artist-v14",7,new[]{new Vector2(140,38),new Vector2(220,34),new Vector2(189,62),new Vector2(155,98),new Vector2(138,112),new Vector2(132,65)}),
            ("rig-novice-rogue-v14",0,new[]{new Vector2(151,89),new Vector2(255,89),new Vector2(230,107),new Vector2(216,118),new Vector2(213,147),new Vector2(193,147),new Vector2(187,115)}),
            ("rig-novice-rogue-v14",1,new[]{new Vector2(198,87),new Vector2(267,88),new Vector2(296,100),new Vector2(302,113),new Vector2(293,144),new Vector2(280,146),new Vector2(279,118),new Vector2(229,102)}),
            ("rig-novice-rogue-v14",7,new[]{new Vector2(142,43),new Vector2(250,32),new Vector2(234,48),new Vector2(172,69),new Vector2(165,98),new Vector2(148,81)}),
            ("rig-novice-cleric-v14",0,new[]{new Vector2(132,61),new Vector2(241,61),new Vector2(241,82),new Vector2(233,101),new Vector2(214,115),new Vector2(188,121),new Vector2(160,111),new Vector2(141,98)}),
            ("rig-novice-cleric-v14",1,new[]{new Vector2(180,60),new Vector2(255,66),new Vector2(268,84),new Vector2(270,112),new Vector2(253,114),new Vector2(231,99),new Vector2(209,84)}),
            ("rig-novice-cleric-v14",7,new[]{new Vector2(139,36),new Vector2(224,32),new Vector2(217,54),new Vector2(191,72),new Vector2(169,84),new Vector2(143,84),new Vector2(133,69)}),
            ("rig-novice-martial-artist-v14",0,new[]{new Vector2(151,0),new Vector2(254,0),new Vector2(243,101),new Vector2(229,128),new Vector2(202,156),new Vector2(184,134)}),
            ("rig-novice-knight-v14",0,new[]{new Vector2(160,84),new Vector2(267,84),new Vector2(266,108),new Vector2(256,124),new Vector2(233,137),new Vector2(215,143),new Vector2(191,134),new Vector2(175,123)}),
            ("rig-stormfist-v11",0,new[]{new Vector2(155,0),new Vector2(251,0),new Vector2(241,108),new Vector2(229,131),new Vector2(207,153),new Vector2(188,134)})
        };
        foreach (var group in jackets.GroupBy(a => a.Item1))
        {
            // A rig without a texture is skipped entirely, so it gets no entry in any of the three
            // result dictionaries.
            if (!campaignArt.TryGetValue(group.Key, out var titled))
            {
                continue;
            }

            // Edits go to a copy, which leaves the array returned by RigPixels unchanged. Rows are
            // indexed with titled.Width as the stride, so this array must share the texture's row
            // layout.
            var pixels = (Color[])RigPixels(group.Key).Clone();
            foreach ((string _, int index, Vector2[] polygon) in group)
            {
                // Vector2 is a struct, so cloning the array copies the points, and lifting the top
                // edge does not alter the shared table.
                var opening = (Vector2[])polygon.Clone();
                // Pulling the top edge up to row 0 makes the opening reach the top of its cell.
                // For duskcaller frame 0, the cleared rows become 0 to 90 instead of 48 to 90.
                opening[0].Y = opening[1].Y = 0;
                // Frames sit four to a row, so frame 1 gives ox 384 and oy 0, and frame 7 gives ox
                // 1152 and oy 512.
                int ox = index % 4 * 384;
                int oy = index / 4 * 512;
                // The bounding box is truncated to whole pixels, and both loops below include
                // their upper bound.
                int left = (int)opening.Min(p => p.X);
                int right = (int)opening.Max(p => p.X);
                int minY = (int)opening.Min(p => p.Y);
                int maxY = (int)opening.Max(p => p.Y);
                for (int y = minY; y <= maxY; y++)
                {
                    for (int x = left; x <= right; x++)
                    {
                        // Testing the pixel centre rather than its corner clears a pixel only when
                        // its middle lies inside the outline.
                        if (InsideGarmentOpening(new Vector2(x + .5f, y + .5f), opening))
                        {
                            // Adding the cell offset turns cell-local x and y into a sheet index.
                            // Frame 7 at cell point (140, 43) lands at row 555, column 1292.
                            pixels[(oy + y) * titled.Width + ox + x] = Color.Transparent;
                        }
                    }
                }
            }

            // Belly polygons get no cell offset, so their coordinates fall in the frame-0 cell.
            // Each listed rig has one polygon on the left edge starting at X 0 and one on the
            // right edge reaching X 384. Other rigs get an empty array and skip the pass.
            Vector2[][] bellies = group.Key switch
            {
                "rig-novice-martial-artist-v14" => [[new(0f,125),new(79,125),new(89,146),new(95,177),new(94,204),new(88,224),new(79,232),new(0,232)], [new(384f,125),new(327,125),new(319,144),new(314,177),new(315,205),new(321,225),new(328,233),new(384,233)]],
                "rig-novice-rogue-v14" => [[new(0,128),new(79,128),new(94,143),new(102,174),new(101,205),new(100,231),new(105,252),new(111,267),new(0,267)], [new(384f,129),new(328,129),new(320,143),new(315,174),new(316,207),new(317,231),new(312,252),new(307,267),new(384,267)]],
                _ => []
            };
            foreach (var polygon in bellies)
            {
                int bellyY = (int)polygon.Min(p => p.Y);
                // Rows run up to and including the polygon's highest Y. The maximum is recomputed
                // on each check, but the polygon does not change.
                while (bellyY <= polygon.Max(p => p.Y))
                {
                    int bellyX = (int)polygon.Min(p => p.X);
                    // Columns stop below both 384 and the polygon's maximum X. The right polygon
                    // therefore clears no further than column 383 and stays inside the first cell;
                    // the left martial-artist polygon reaches column 94.
                    while (bellyX < Math.Min(384f, polygon.Max(p => p.X)))
                    {
                        if (InsideGarmentOpening(new Vector2(bellyX + .5f, bellyY + .5f), polygon))
                        {
                            // Here the row stride alone locates the pixel, because the coordinates
                            // are already sheet-absolute.
                            pixels[bellyY * titled.Width + bellyX] = Color.Transparent;
                        }
                        ++bellyX;
                    }
                    ++bellyY;
                }
            }
            // Head polygons pair a frame index with a cell-local outline. Thornstalker has one for
            // frame 1, and dawnwoven has four for frames 1, 3, 5 and 7. The top edge is not lifted
            // here, so each outline is cleared exactly as listed.
            var heads = group.Key switch
            {
                "rig-thornstalker-v11" => new[]{(1,new[]{new Vector2(108,153),new Vector2(123,158),new Vector2(141,181),new Vector2(156,209),new Vector2(154,229),new Vector2(139,244),new Vector2(119,241),new Vector2(108,222),new Vector2(102,193),new Vector2(103,170)})},
                "rig-dawnwoven-v11" => new[]{(1,new[]{new Vector2(140,101),new Vector2(151,106),new Vector2(162,121),new Vector2(171,141),new Vector2(170,157),new Vector2(160,171),new Vector2(151,169),new Vector2(143,145),new Vector2(137,120)}),(3,new[]{new Vector2(240,99),new Vector2(248,105),new Vector2(247,127),new Vector2(237,152),new Vector2(234,170),new Vector2(226,170),new Vector2(218,156),new Vector2(218,133),new Vector2(226,112)}),(5,new[]{new Vector2(139,49),new Vector2(151,58),new Vector2(161,78),new Vector2(165,96),new Vector2(157,116),new Vector2(148,118),new Vector2(141,110),new Vector2(137,87),new Vector2(134,64)}),(7,new[]{new Vector2(241,47),new Vector2(251,53),new Vector2(248,76),new Vector2(239,99),new Vector2(236,116),new Vector2(228,119),new Vector2(218,108),new Vector2(216,87),new Vector2(224,63)})},
                _ => Array.Empty<(int,Vector2[])>()
            };
            foreach ((int index, Vector2[] polygon) in heads)
            {
                // Unlike the belly pass, both row and column loops include the upper bound of the
                // truncated bounding box.
                for (int y = (int)polygon.Min(p => p.Y); y <= polygon.Max(p => p.Y); y++)
                {
                    for (int x = (int)polygon.Min(p => p.X); x <= polygon.Max(p => p.X); x++)
                    {
                        if (InsideGarmentOpening(new Vector2(x + .5f, y + .5f), polygon))
                        {
                            // This uses the same cell arithmetic as the jacket pass. Frame 5 maps
                            // to ox 384 and oy 512, so its point (139, 49) lands at row 561,
                            // column 523.
                            pixels[(index / 4 * 512 + y) * titled.Width + index % 4 * 384 + x] = Color.Transparent;
                        }
                    }
                }
            }
            // One upload happens after all three passes, so the texture receives jacket, belly and
            // head cut-outs together.
            titled.SetData(pixels);
            // The key is the rig name, so running again replaces the earlier entry for that rig.
            openedGarments[group.Key] = titled;
            // The alpha bytes come from the edited pixels, so every cleared area reads as 0 here.
            // The key is the texture object itself.
            artworkAlpha[titled] = pixels.Select(p => p.A).ToArray();
            // The stored array is the same instance that was uploaded, and it keeps the cut-outs.
            rigStagingPixels[group.Key] = pixels;
        }

        // This runs once, after every rig group has been processed and stored.
        PrepareArmholeInteriors();
    }
}
