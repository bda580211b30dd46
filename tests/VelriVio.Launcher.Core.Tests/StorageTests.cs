/*
 * Prepares two build folders under one root and checks the scanned sizes and the disk-space bar.
 * One build is then deleted while its user data is kept. A folder that another server's world maps
 * to cannot be deleted.
 */
using VelriVio.Launcher.Core.Library;

namespace VelriVio.Launcher.Core.Tests;

public sealed class StorageTests : IDisposable
{
    readonly string _root = Directory.CreateTempSubdirectory("vv-storage-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    [Fact]
    public void Two_builds_are_scanned_with_their_worlds_and_one_is_deleted_keeping_user_data()
    {
        // The folder name is derived from the build id: "vanilla 1.0" becomes "vanilla_1_0", while
        // "fabric-2" stays as it is.
        var a = InstanceTools.PrepareGameDirectory(_root, "vanilla 1.0", "srv-a");
        var b = InstanceTools.PrepareGameDirectory(_root, "fabric-2", "srv-b");
        Write(a, "mods/client.jar", 1000);
        Write(a, "saves/World/level.dat", 200);
        Write(a, "options.txt", 10);
        Write(b, "mods/other.jar", 500);
        Write(_root, "shared/libraries/lib.jar", 300);

        // Builds come back in input order. SharedBytes counts only the 300 bytes under shared,
        // apart from the build folders.
        var snapshot = InstallLibrary.Scan(_root, [("srv-a", a), ("srv-b", b)]);
        Assert.Equal(["vanilla_1_0", "fabric-2"], snapshot.Builds.Select(x => x.Folder));
        Assert.Equal(["srv-a", "srv-b"], snapshot.Builds.Select(x => x.ServerId));
        Assert.Equal(300, snapshot.SharedBytes);
        // The three bar fractions add up to 1 within six decimal places, and the launcher's share
        // is above zero.
        var bar = DiskSpace.Bar(snapshot.DriveBytes!.Value, snapshot.FreeBytes!.Value, snapshot.TotalBytes);
        Assert.Equal(1, bar.VelriVio + bar.Other + bar.Free, 6);
        Assert.True(bar.VelriVio > 0);

        (string, string?, string?)[] worlds = [("srv-a", "World A", "vanilla 1.0"), ("srv-b", "World B", "fabric-2")];
        // The tuples are (server id, world name, build id), and only World A maps to vanilla 1.0,
        // so deletion is allowed.
        var plan = InstanceTools.PlanDelete(_root, "srv-a", worlds);
        Assert.True(plan.CanDelete);
        // saves and options.txt count as user data; mods does not.
        Assert.Equal(["options.txt", "saves"], plan.UserData.Select(u => u.Name).Order());
        // The result of 1000 is the bytes removed, only mods/client.jar. The 200-byte world and
        // 10-byte options stay.
        Assert.Equal(1000, InstanceTools.ExecuteDelete(plan, keepUserData: true));
        Assert.False(Directory.Exists(Path.Combine(a, "mods")));
        Assert.True(File.Exists(Path.Combine(a, "saves", "World", "level.dat")) && File.Exists(Path.Combine(a, "options.txt")));
        // The marker file survives, so the folder still reads as build vanilla 1.0.
        Assert.Equal("vanilla 1.0", InstanceMarker.Read(a)?.BuildId);
        Assert.Equal(500, InstallLibrary.DirectorySize(Path.Combine(b, "mods")));

        // A folder another world's build also maps to is refused.
        var shared = InstanceTools.PlanDelete(_root, "srv-b", [.. worlds, ("srv-c", "World C", "fabric-2")]);
        // srv-c's World C also uses fabric-2, which maps to the same folder, so it is listed and
        // ExecuteDelete throws.
        Assert.Equal(["World C"], shared.SharedWith);
        Assert.Throws<LauncherException>(() => InstanceTools.ExecuteDelete(shared, keepUserData: false));
        Assert.True(Directory.Exists(b));
    }

    /// <summary>
    /// Zero-filled files of exact lengths make every size the scan reports predictable.
    /// </summary>
    static void Write(string dir, string relative, int bytes)
    {
        var path = Path.Combine(dir, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, new byte[bytes]);
    }
}
