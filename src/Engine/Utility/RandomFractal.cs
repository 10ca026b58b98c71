/*
 * Builds a random fractal in one pass. An optional basis's camera, palette, tone mapping and
 * quality settings are copied into a fresh IFS. Two to five iterators are then made from randomly
 * picked transforms, and each is finally given random connections, with at least one outgoing.
 * With no transforms, the result keeps the basis's settings and has no iterators.
 */
using IFSEngine.Model;

namespace IFSEngine.Utility;

/// <summary>Builds random fractals, for Edit ▸ Random and the generator window.</summary>
public static class RandomFractal
{
    /// <summary>
    /// Two to five iterators with random transforms, parameters near their defaults, colours and
    /// connections, each leading somewhere. A basis lends its camera, palette, tone mapping and
    /// quality settings.
    /// </summary>
    public static IFS Build(IReadOnlyList<TransformPlugin> transforms, IFS? basis, Random random)
    {
        var ifs = new IFS { Title = "Random fractal" };
        if (basis != null)
        {
            var c = basis.Camera;
            // A new Camera rather than the basis's instance, so moving the candidate's camera
            // leaves the basis's camera unchanged.
            ifs.Camera = new Camera
            {
                Position = c.Position, Orientation = c.Orientation, FieldOfView = c.FieldOfView,
                FocusDistance = c.FocusDistance, Aperture = c.Aperture, DepthOfField = c.DepthOfField,
                Projection = c.Projection, ProjectionTilt = c.ProjectionTilt,
            };
            // The key colour list is copied, and Vector4 is a value type, so palette edits on
            // either side stay separate.
            ifs.Palette = new ColorPalette { Name = basis.Palette.Name, KeyColors = [.. basis.Palette.KeyColors] };
            ifs.Brightness = basis.Brightness;
            ifs.Gamma = basis.Gamma;
            ifs.GammaThreshold = basis.GammaThreshold;
            ifs.Vibrancy = basis.Vibrancy;
            ifs.BackgroundColor = basis.BackgroundColor;
            ifs.Entropy = basis.Entropy;
            ifs.Warmup = basis.Warmup;
            ifs.FogEffect = basis.FogEffect;
            ifs.TargetIterationLevel = basis.TargetIterationLevel;
            ifs.ImageResolution = basis.ImageResolution;
        }
        if (transforms.Count == 0) return ifs;

        // The upper bound is exclusive, giving 2 to 5 iterators.
        int count = random.Next(2, 6);
        for (int i = 0; i < count; i++)
        {
            var it = new Iterator(transforms[random.Next(transforms.Count)])
            {
                BaseWeight = 0.5 + random.NextDouble(),
                ColorIndex = random.NextDouble(),
                ColorSpeed = 0.2 + 0.6 * random.NextDouble(),
            };
            // Each real parameter is scaled by a factor in [0.5, 1.5): a default of 2 becomes
            // something from 1 up to 3, and a zero default stays zero.
            foreach (var key in it.RealParams.Keys.ToList())
                it.RealParams[key] *= 0.5 + random.NextDouble();
            ifs.Iterators.Add(it);
        }
        foreach (var from in ifs.Iterators)
        {
            // Every ordered pair, self-loops included, gets a connection with chance 0.6 and a
            // weight in [0.2, 1.2).
            foreach (var to in ifs.Iterators)
                if (random.NextDouble() < 0.6)
                    from.WeightTo[to] = 0.2 + random.NextDouble();
            // An iterator left with no connection gets one of weight 1 to a random iterator,
            // possibly itself.
            if (from.WeightTo.Count == 0)
                from.WeightTo[ifs.Iterators[random.Next(count)]] = 1;
        }
        return ifs;
    }
}
