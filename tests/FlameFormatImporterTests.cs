/*
 * Imports gradient text files through FlameFormatImporter and checks the palettes it produces. The
 * checks cover which blocks become palettes and under what name, how colour integers map to
 * channels, and how colours blend between index nodes around the 0 to 399 ring.
 */
using System.Numerics;
using IFSEngine.Serialization;

namespace IFSRenderer.AvaloniaShell.Tests;

public class FlameFormatImporterTests
{
    private static async Task<List<IFSEngine.Model.ColorPalette>> Import(string extension, string text)
    {
        // The file name ends in the given extension; the tests use .ugr and .gradient.
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "palettes" + extension);
        await File.WriteAllTextAsync(path, text);
        return (await FlameFormatImporter.ImportFromFileAsync(path)).Palettes;
    }

    [Fact]
    public async Task Each_block_with_colours_becomes_a_palette_named_by_its_title_or_block()
    {
        var palettes = await Import(".ugr", """
            Sunset {
            gradient:
              title="Warm sunset" smooth=no
              index=0 color=255
              index=399 color=16711680
            opacity:
              smooth=no index=0 opacity=255
            }

            empty {
            gradient:
              title="No nodes" smooth=no
            }

            plain_block {
            gradient:
              index=100 color=65280
            }
            """);

        // The block with no index nodes yields no palette, and a block without a title is named
        // after its block.
        Assert.Equal(["Warm sunset", "plain_block"], palettes.Select(p => p.Name));
        var keys = palettes[0].KeyColors;
        // 0xBBGGRR: 255 is red, 16711680 is blue.
        Assert.Equal(new Vector4(1, 0, 0, 1), keys[0]);
        Assert.Equal(new Vector4(0, 0, 1, 1), keys[^1]);
        // A single node fills the whole palette with its colour; 65280 is green in the BBGGRR
        // layout.
        Assert.All(palettes[1].KeyColors, k => Assert.Equal(new Vector4(0, 1, 0, 1), k));
    }

    [Fact]
    public async Task Colours_run_between_nodes_by_index_and_wrap_round_the_ring()
    {
        // Nodes out of order and away from the ends: black at 100, white at 300.
        var keys = (await Import(".gradient", """
            g {
            gradient:
              title="g" index=300 color=16777215 index=100 color=0
            }
            """)).Single().KeyColors;

        // Maps a gradient index from 0 to 399 onto the nearest key colour by scaling it to the key
        // count minus one.
        Vector4 At(double index) => keys[(int)Math.Round(index / 399 * (keys.Count - 1))];
        Assert.Equal(0, At(100).X, 0.01);
        Assert.Equal(0.5, At(200).X, 0.01);
        Assert.Equal(1, At(300).X, 0.01);
        // Past 300 it runs back towards black at 100 + 400, so 0 and 399 sit halfway.
        Assert.Equal(0.5, At(0).X, 0.01);
        // Index 399 is 99 of the 200 steps from white at 300 to black at 500, about 0.505, so the
        // check allows 0.02.
        Assert.Equal(0.5, At(399).X, 0.02);
        // The block has no opacity section, and alpha is 1.
        Assert.Equal(1, keys[0].W);
    }
}
