using ZenroTec.Agent.Linux.SessionHost.Portal;

namespace ZenroTec.Agent.Linux.SessionHost.Tests;

public sealed class ConsentStoreTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("zt-consent-").FullName;

    [Fact]
    public void Token_is_handed_out_once_from_a_private_file()
    {
        var store = new PortalConsentStore(_root);
        store.Save("token-1");
        Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute,
            File.GetUnixFileMode(Path.GetDirectoryName(store.TokenPath)!));
        Assert.Equal("token-1", store.Take());
        Assert.Null(store.Take());
    }

    [Fact]
    public void Token_readable_by_others_or_invalid_is_dropped()
    {
        var store = new PortalConsentStore(_root);
        store.Save("token-2");
        File.SetUnixFileMode(store.TokenPath, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.OtherRead);
        Assert.Null(store.Take());
        Assert.False(File.Exists(store.TokenPath));

        store.Save("token-3");
        store.Save("bad\ntoken");
        Assert.False(File.Exists(store.TokenPath));
    }

    [Fact]
    public void State_directory_that_is_a_symlink_is_refused()
    {
        var target = Directory.CreateDirectory(Path.Combine(_root, "elsewhere")).FullName;
        var home = Directory.CreateDirectory(Path.Combine(_root, "home")).FullName;
        Directory.CreateSymbolicLink(Path.Combine(home, "zenrotec-agent"), target);
        Assert.Throws<IOException>(() => new PortalConsentStore(home).Save("token-4"));
    }

    public void Dispose() => Directory.Delete(_root, true);
}
