namespace VelriVio.Launcher.Core.Download;

/// <summary>Where a <see cref="QueueJob"/> is; a new job is <see cref="Queued"/>.</summary>
public enum QueueState { Queued, Running, Paused, Done, Failed, Cancelled }
