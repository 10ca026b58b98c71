/*
 * Reads and writes single numbers in a fractal through text paths with ParamPath. A small fractal
 * of two iterators and one effect layer is built for each case. Path templates carry {it} and {fx}
 * placeholders, which are replaced with the real node ids. Every accepted path must read the same
 * value as a direct property access and take a written 0.25. Every refused path must fail both the
 * read and the write and leave the serialized fractal unchanged.
 */
using IFSEngine.Animation;
using IFSEngine.Model;

namespace IFSRenderer.AvaloniaShell.Tests;

public class ParamPathTests
{
    /// <summary>A fractal of a Linear and a Swirl iterator and a Vignette layer; {it} is the Swirl's id, {fx} the layer's.</summary>
    private static async Task<(IFS Ifs, Func<string, string> Path)> Fractal()
    {
        var (transforms, effects) = await TestApp.LoadPlugins();
        var ifs = new IFS();
        ifs.Iterators.Add(new Iterator(transforms.Single(t => t.Name == "Linear")));
        var swirl = new Iterator(transforms.Single(t => t.Name == "Swirl"));
        ifs.Iterators.Add(swirl);
        var layer = new EffectLayer(effects.Single(e => e.Name == "Vignette"));
        ifs.PostEffects.Add(layer);
        // Returns the replacer with the fractal, because the ids only exist once the iterator and
        // layer are created.
        return (ifs, p => p.Replace("{it}", swirl.Id.ToString()).Replace("{fx}", layer.Id.ToString()));
    }

    /// <summary>
    /// Each row pairs a path template with a lambda that reads the same value directly, so the test
    /// can compare the two.
    /// </summary>
    public static TheoryData<string, Func<IFS, double>> Paths => new()
    {
        { "Brightness", f => f.Brightness },
        { "TargetIterationLevel", f => f.TargetIterationLevel },
        { "Camera.FieldOfView", f => f.Camera.FieldOfView },
        { "Camera.Position.X", f => f.Camera.Position.X },
        { "Camera.Orientation.W", f => f.Camera.Orientation.W },
        { "Camera.ProjectionTilt.Z", f => f.Camera.ProjectionTilt.Z },
        { "Iterators[1].Mix", f => f.Iterators[1].Mix },
        { "Node[{it}].Opacity", f => f.Iterators[1].Opacity },
        { "Node[{it}].RealParams.[Strength]", f => f.Iterators[1].RealParams["Strength"] },
        { "Node[{it}].Vec3Params.[Axis].Y", f => f.Iterators[1].Vec3Params["Axis"].Y },
        { "PostFx[{fx}].RealParams.[Radius]", f => f.PostEffects[0].RealParams["Radius"] },
    };

    [Theory]
    [MemberData(nameof(Paths))]
    public async Task Each_path_form_reads_and_writes_its_parameter(string template, Func<IFS, double> read)
    {
        var (ifs, path) = await Fractal();

        Assert.True(ParamPath.TryGet(ifs, path(template), out var before));
        Assert.Equal(read(ifs), before);
        Assert.True(ParamPath.TrySet(ifs, path(template), 0.25));
        // Compared to six decimals, since some targets are float components of a Vector3 and 0.25
        // passes through that conversion.
        Assert.Equal(0.25, read(ifs), 6);
        // The other iterator and the other axes stay as they were.
        Assert.Equal(1, ifs.Iterators[0].Opacity);
        // A fresh IFS gives the default Y, so a write to Position.X that spilled into Y would show
        // up here.
        Assert.Equal(new IFS().Camera.Position.Y, ifs.Camera.Position.Y);
    }

    /// <summary>
    /// Cases refused: a non-numeric property, a whole object, an axis Vector3 lacks, index 2 with
    /// only two iterators, an unknown id, a missing key, an axis on a scalar, a vector without an
    /// axis, and an iterator's id used as a PostFx id.
    /// </summary>
    [Theory]
    [InlineData("Nope")]
    [InlineData("Title")]
    [InlineData("Camera")]
    [InlineData("Camera.Position.W")]
    [InlineData("Camera.ForwardDirection.X")]
    [InlineData("Iterators[2].Mix")]
    [InlineData("Node[999999].Opacity")]
    [InlineData("Node[{it}].RealParams.[Missing]")]
    [InlineData("Node[{it}].RealParams.[Strength].X")]
    [InlineData("Node[{it}].Vec3Params.[Axis]")]
    [InlineData("PostFx[{it}].RealParams.[Radius]")]
    public async Task A_path_that_names_no_number_parameter_is_refused(string template)
    {
        var (ifs, path) = await Fractal();
        var before = IfsNodesText(ifs);

        Assert.False(ParamPath.TryGet(ifs, path(template), out _));
        Assert.False(ParamPath.TrySet(ifs, path(template), 0.25));
        // Comparing the serialized text before and after shows that a refused TrySet wrote nothing
        // anywhere in the model.
        Assert.Equal(before, IfsNodesText(ifs));
    }

    private static string IfsNodesText(IFS ifs) => IFSRenderer.Shared.IfsNodesSerializer.SerializeJsonString(ifs);
}
