/*
 * Holds a login name and password together as one immutable record.
 */
namespace VelriVio.Launcher.Core.Backend;

public sealed record LoginRequest(string Login, string Password);
