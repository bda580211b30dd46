namespace VelriVio.Launcher.Core.Library;

/// <summary>Free/total bytes for the volume holding a path.</summary>
public sealed record VolumeSpace(string Label, long FreeBytes, long TotalBytes, string Source);
