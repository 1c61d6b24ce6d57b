/*
 * Tests FileSystem.FS over a temp folder that holds a.txt ("hello") and an empty sub folder, and
 * tests how VFS routes user paths to its mounts. Paths given to both start at "/" of the folder or
 * of the VFS root. Names runs a listing to completion and keeps each entry's path.
 */
using System;
using System.IO;
using System.Linq;
using FileQuickie;
using FileQuickie.Dependencies;
using FSharp.Control;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using Xunit;

public class FileSystemTests
{
    /// <summary>
    /// No timeout here, unlike Device.Run.
    /// </summary>
    static T Run<T>(FSharpAsync<T> a) => FSharpAsync.RunSynchronously(a, null, null);

    /// <summary>
    /// Null options mean no search, skip or take.
    /// </summary>
    static string[] Names(IFileSystem fs, string path, FSharpOption<string> search = null, FSharpOption<int> skip = null, FSharpOption<int> take = null) =>
        Run(AsyncSeq.toArrayAsync(fs.EnumerateEntries(path, search, skip, take, null, null))).Select(e => e.Item1).ToArray();

    static string TempFolder()
    {
        var dir = Path.Combine(Path.GetTempPath(), "fq-" + Guid.NewGuid());
        Directory.CreateDirectory(Path.Combine(dir, "sub"));
        File.WriteAllText(Path.Combine(dir, "a.txt"), "hello");
        return dir;
    }

    [Fact]
    public void LocalFolderListsReadsWritesCreatesAndMoves()
    {
        var dir = TempFolder();
        var changes = 0;
        var fs = FileSystem.FS(dir, FuncConvert.FromAction<Unit>(_ => changes++));
        Assert.Equal(new[] { "/a.txt", "/sub" }, Names(fs, "/"));
        // The first item is true for a folder (sub) and the second for a file (a.txt in the VFS
        // test); both are false for a missing path.
        Assert.Equal(Tuple.Create(true, false), Run(fs.EntryMaybeExists("/sub")));
        Assert.Equal(Tuple.Create(false, false), Run(fs.EntryMaybeExists("/missing")));
        Assert.Equal(5L, Run(fs.GetFileMetadata("/a.txt")).Size);

        var stream = Run(fs.OpenFile("/a.txt"));
        var buffer = new byte[5];
        Assert.Equal(5, Run(stream.ReadAsync(buffer, 0, 5)));
        Assert.Equal("hello", System.Text.Encoding.ASCII.GetString(buffer));
        // Position 5 is the end of "hello", so the one-byte write appends "!".
        stream.Position = 5;
        Run(stream.WriteAsync(new byte[] { (byte)'!' }, 0, 1));
        Run(stream.FlushAsync());
        stream.Close();
        Assert.Equal("hello!", File.ReadAllText(Path.Combine(dir, "a.txt")));

        Assert.True(Run(fs.CreateFile("/sub/new.txt")));
        Run(fs.MoveFile("/sub/new.txt", "/b.txt"));
        Assert.True(Run(fs.FileExists("/b.txt")));
        Assert.False(Run(fs.FileExists("/sub/new.txt")));
        // Two change notifications are expected across the stream write, the create and the move.
        Assert.Equal(2, changes);
        Assert.Throws<FileNotFoundException>(() => Run(fs.OpenFile("/missing")));
    }

    [Fact]
    public void ListingsAreFilteredSortedAndPaged()
    {
        var dir = TempFolder();
        File.WriteAllText(Path.Combine(dir, "b.txt"), "b");
        var fs = FileSystem.FS(dir, FuncConvert.FromAction<Unit>(_ => { }));
        // ".TXT" matches both lowercase names, so the search ignores case; results come sorted.
        Assert.Equal(new[] { "/a.txt", "/b.txt" }, Names(fs, "/", search: ".TXT"));
        // After sorting, skip 1 and take 1 leave the second name, b.txt.
        Assert.Equal(new[] { "/b.txt" }, Names(fs, "/", skip: 1, take: 1));
    }

    [Fact]
    public void VirtualFileSystemRoutesPathsToItsMounts()
    {
        const string devices = "/8ddcca43-3362-48cb-b076-bdd604e05722";
        var vfs = new VFS("AlbeVex", null);
        vfs.AddMountNormalizedPath(devices, "/My Devices");
        vfs.AddMountNormalizedPath("/e6a7bfe6-74ce-4d55-9811-1286e53230f3", "/Shared With Me");
        Assert.Equal(devices + "/Laptop/a.txt", vfs.GetMountPathFromNormalizedPath("/My Devices/Laptop/a.txt"));
        Assert.Equal("/My Devices/Laptop", vfs.GetMountNormalizedPath(devices + "/Laptop"));
        // A path under no mount comes back unchanged.
        Assert.Equal("/Other", vfs.GetMountNormalizedPath("/Other"));

        Assert.Equal(new[] { "/My Devices", "/Shared With Me" }, Names(vfs, "/").Select(vfs.GetMountNormalizedPath).OrderBy(n => n).ToArray());
        // The mount lists nothing until a file system is mounted under it.
        Assert.Empty(Names(vfs, devices));

        vfs.Mount(devices + "/Laptop", FileSystem.FS(TempFolder(), FuncConvert.FromAction<Unit>(_ => { })));
        Assert.Equal(new[] { devices + "/Laptop" }, Names(vfs, devices));
        Assert.Equal(new[] { devices + "/Laptop/a.txt", devices + "/Laptop/sub" }, Names(vfs, devices + "/Laptop"));
        Assert.Equal(Tuple.Create(false, true), Run(vfs.EntryMaybeExists(devices + "/Laptop/a.txt")));
        Assert.Equal(5L, Run(vfs.GetFileMetadata(devices + "/Laptop/a.txt")).Size);

        Assert.Equal(Tuple.Create(false, false), Run(vfs.EntryMaybeExists(devices + "/Laptop/missing")));
        Assert.Equal(Tuple.Create(false, false), Run(vfs.EntryMaybeExists("/missing")));
        Assert.False(Run(vfs.FileExists("/missing")));
        Assert.Throws<FileNotFoundException>(() => Run(vfs.OpenFile("/missing")));
        // Moving a file from the mounted folder to a path outside it throws IOException.
        Assert.Throws<IOException>(() => Run(vfs.MoveFile(devices + "/Laptop/a.txt", "/elsewhere.txt")));
    }
}
