/*
 * Checks that a fractal saved to .ifsjson and loaded again matches the original. The sample
 * template is loaded and changed in areas the serializer must carry: an iterator weight, real and
 * vector parameters, a node position, camera position and projection, palette, a disabled effect
 * layer, and an elastic keyframe. It saves to a temporary file and loads the result with the same
 * plugin lists. It then compares both as serialized text and checks the edited values one by one.
 */
using System.Numerics;
using IFSEngine.Animation;
using IFSEngine.Model;
using IFSRenderer.Shared;

namespace IFSRenderer.AvaloniaShell.Tests;

public class SerializerTests
{
    [Fact]
    public async Task A_saved_fractal_loads_back_to_the_same_model()
    {
        var (transforms, effects) = await TestApp.LoadPlugins();
        var ifs = await IfsNodesSerializer.LoadJsonFileAsync(TestApp.Template, transforms, effects, true);
        // Iterator 3 of the template uses Swirl, as the later check on its transform shows, which
        // is why Strength and Axis exist on it.
        var (a, b) = (ifs.Iterators[0], ifs.Iterators[3]);
        a.WeightTo[b] = 0.25;
        b.RealParams["Strength"] = 2.5;
        b.Vec3Params["Axis"] = new Vector3(1, 2, 3);
        IteratorPositions.SetPosition(b, new NodePosition(12, 34));
        ifs.Camera.Position = new Vector3(1, -2, 3);
        ifs.Camera.Projection = ProjectionType.AzimuthalEquidistant;
        ifs.Palette.KeyColors.Add(new Vector4(0.1f, 0.2f, 0.3f, 1));
        ifs.PostEffects.Add(new EffectLayer(effects.Single(e => e.Name == "Color balance")) { Enabled = false });
        ifs.Dopesheet.Channels["Brightness"] = new Channel
        {
            Name = "Brightness",
            Keyframes = [new Keyframe { t = 1.5, Value = 2, Type = KeyframeType.Elastic, ElasticPeriod = 0.4 }],
        };
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "saved.ifsjson");

        await IfsNodesSerializer.SaveJsonFileAsync(ifs, path);
        var loaded = await IfsNodesSerializer.LoadJsonFileAsync(path, transforms, effects, true);

        // Equal serialized text covers every field the serializer writes; the checks after it make
        // sure the edited values are really the ones that came back.
        Assert.Equal(IfsNodesSerializer.SerializeJsonString(ifs), IfsNodesSerializer.SerializeJsonString(loaded));
        var (la, lb) = (loaded.Iterators[0], loaded.Iterators[3]);
        Assert.Equal(0.25, la.WeightTo[lb]);
        // The loaded iterator refers to the same plugin instance from the list passed in, not to a
        // copy.
        Assert.Same(transforms.Single(t => t.Name == "Swirl"), lb.Transform);
        Assert.Equal(new Vector3(1, 2, 3), lb.Vec3Params["Axis"]);
        Assert.Equal(new NodePosition(12, 34), IteratorPositions.GetPosition(lb));
        Assert.Equal(ProjectionType.AzimuthalEquidistant, loaded.Camera.Projection);
        Assert.False(loaded.PostEffects[1].Enabled);
        Assert.Equal(KeyframeType.Elastic, loaded.Dopesheet.Channels["Brightness"].Keyframes[0].Type);
    }
}
