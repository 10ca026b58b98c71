using Newtonsoft.Json;

namespace IFSRenderer.Shared;

/// <summary>The user's settings, kept as JSON in the user's config folder.</summary>
public sealed class AppSettings
{
    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "IFSRenderer", "settings.json");

    public bool ShowWelcomeOnStartup { get; set; } = true;
    /// <summary>Newest first.</summary>
    public List<string> RecentFiles { get; set; } = [];
    public bool InvertAxisY { get; set; }
    public double Sensitivity { get; set; } = 1;
    public int TargetFramerate { get; set; } = 60;
    public int WorkgroupCount { get; set; } = 256;
    public bool PerceptuallyUniformUpdates { get; set; } = true;
    public bool IsRawFrameExportEnabled { get; set; }
    public bool IsExportVideoFileEnabled { get; set; }
    /// <summary>Empty for the ffmpeg on the PATH.</summary>
    public string FfmpegPath { get; set; } = "";
    public string FfmpegArgs { get; set; } = "-c:v libx264 -pix_fmt yuv420p -crf 18";
    public bool SaveMetadata { get; set; } = true;
    public bool IncludeParamsInMetadata { get; set; } = true;
    public string AuthorName { get; set; } = "";

    public static AppSettings Load() =>
        File.Exists(FilePath) ? JsonConvert.DeserializeObject<AppSettings>(File.ReadAllText(FilePath)) ?? new() : new();

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonConvert.SerializeObject(this, Formatting.Indented));
    }

    /// <summary>Puts the file at the top of the recent list, which keeps ten, and saves.</summary>
    public void AddRecent(string path)
    {
        RecentFiles.Remove(path);
        RecentFiles.Insert(0, path);
        RecentFiles = RecentFiles.Take(10).ToList();
        Save();
    }
}
