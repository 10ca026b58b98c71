namespace IFSRenderer.Shared;

/// <summary>A parameter the dopesheet can key: its label and its path.</summary>
public record AnimatableParam(string Label, string Path);
