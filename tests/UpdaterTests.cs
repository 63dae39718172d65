/*
 * xUnit tests run Core and UpdaterForm.ResolveFolder against fresh folders under the temp
 * directory. Each pack is built by writing text files. Entry hashes the same text to make manifest
 * entries. From copies files out of a second temp folder in place of a network download. Together
 * they cover folder and URL checks, settings storage, manifest parsing, inspection, locking,
 * applying, cancelling and rollback.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using WorldZero;
using Xunit;

public class UpdaterTests
{
    /// <summary>
    /// A new GUID per call gives every test its own folder.
    /// </summary>
    static string Temp(){string d=Path.Combine(Path.GetTempPath(),"wz-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(d);return d;}
    /// <summary>
    /// Creates parent folders so any relative path can be written in one call.
    /// </summary>
    static void Write(string root,string rel,string text){string p=Path.Combine(root,rel);Directory.CreateDirectory(Path.GetDirectoryName(p));File.WriteAllText(p,text);}
    /// <summary>
    /// Returns null for a missing file so the tests can assert that it is absent.
    /// </summary>
    static string Read(string root,string rel){string p=Path.Combine(root,rel);return File.Exists(p)?File.ReadAllText(p):null;}
    /// <summary>
    /// Size and hash come from the UTF-8 bytes, so Entry("mods/new.jar","brand new") has size 9;
    /// From never reads url.
    /// </summary>
    static PackFile Entry(string rel,string text){byte[] b=Encoding.UTF8.GetBytes(text);return new PackFile{path=rel,size=b.Length,sha256=BitConverter.ToString(SHA256.Create().ComputeHash(b)).Replace("-",""),url="https://localhost:8443/files/"+rel};}
    static Manifest Pack(string version,params PackFile[] files){return new Manifest{version=version,files=files.ToList()};}
    /// <summary>
    /// Runs the ln command, so the tests that call it need a system with ln -s.
    /// </summary>
    static void Link(string target,string link){Process.Start("ln","-s "+target+" "+link).WaitForExit();}
    // The pack on the server: the download delegate copies from this folder as the window's Core.Download would fetch.
    static Action<PackFile,string,Action<long>,CancellationToken> From(string server){return delegate(PackFile f,string dest,Action<long> progress,CancellationToken t){File.Copy(Path.Combine(server,f.path),dest,true);progress(new FileInfo(dest).Length);};}
    /// <summary>
    /// Discards log lines.
    /// </summary>
    static readonly Action<string> Quiet=delegate{};

    [Fact]
    public void ResolveFolderAcceptsFullPathsAndRefusesTheRest()
    {
        // The variable lets the next lines check %...% expansion.
        string dir=Temp();Environment.SetEnvironmentVariable("WZ_TEST_DIR",dir);
        // Surrounding spaces, quotes and a trailing slash all resolve to the same folder.
        Assert.Equal(dir,UpdaterForm.ResolveFolder(" \""+dir+"/\" "));
        Assert.Equal(dir,UpdaterForm.ResolveFolder("%WZ_TEST_DIR%"));
        string link=dir+"-link";Link(dir,link);
        // Empty, blank, relative, missing, the filesystem root, the user profile and a symbolic
        // link must all be refused.
        foreach(string bad in new[]{"","  ","relative/pack",Path.Combine(dir,"missing"),"/",Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),link})
            Assert.ThrowsAny<Exception>(()=>UpdaterForm.ResolveFolder(bad));
    }

    [Fact]
    public void HttpsAcceptsOnlyAbsoluteHttps()
    {
        Assert.Equal("localhost",Core.Https("https://localhost:8443/manifest.json").Host);
        // null, relative, plain http, ftp and file addresses must all throw.
        foreach(string bad in new[]{null,"","manifest.json","/manifest.json","http://localhost/manifest.json","ftp://localhost/x","file:///etc/passwd"})
            Assert.ThrowsAny<Exception>(()=>Core.Https(bad));
    }

    [Fact]
    public void SettingsRoundTripThroughJsonAndAtomicText()
    {
        // The folder does not exist yet; AtomicText has to create it.
        string path=Path.Combine(Temp(),"WorldZeroUpdater","settings.json");
        var saved=new Preferences();Assert.Null(saved.folder);
        // The second write goes through the replace branch because the file now exists.
        Core.AtomicText(path,Core.Json.Serialize(saved));saved.folder="/games/wz";Core.AtomicText(path,Core.Json.Serialize(saved));
        var read=Core.Json.Deserialize<Preferences>(File.ReadAllText(path));
        // The endpoint default comes back even though only folder was changed.
        Assert.Equal("/games/wz",read.folder);Assert.Equal("https://updates.modpack.example/manifest.json",read.endpoint);
        // Only settings.json is left, with no .tmp file next to it.
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(path)));
    }

    [Fact]
    public void ParseResolvesUrlsAndRefusesBadManifests()
    {
        // A valid manifest whose url is relative to the endpoint.
        string ok="{\"version\":\"2.0\",\"files\":[{\"path\":\"mods/a.jar\",\"size\":1,\"sha256\":\""+new string('a',64)+"\",\"url\":\"files/mods/a.jar\"}]}";
        Assert.Equal("https://localhost:8443/files/mods/a.jar",Core.Parse(ok,"https://localhost:8443/manifest.json").files[0].url);
        // In order: blank version, missing version, empty file list, rooted path, drive path, ".."
        // escape, work-folder path, 63-digit hash, non-hex hash, and a plain http URL.
        foreach(string bad in new[]{
            ok.Replace("\"2.0\"","\"\""),ok.Replace("\"version\"","\"name\""),"{\"version\":\"2.0\",\"files\":[]}",
            ok.Replace("mods/a.jar\",\"size","/etc/a.jar\",\"size"),ok.Replace("mods/a.jar\",\"size","C:/a.jar\",\"size"),ok.Replace("mods/a.jar\",\"size","mods/../../a.jar\",\"size"),
            ok.Replace("mods/a.jar\",\"size",".worldzero-updater/state.json\",\"size"),ok.Replace(new string('a',64),new string('a',63)),ok.Replace(new string('a',64),new string('z',64)),
            ok.Replace("files/mods/a.jar","http://localhost/a.jar")})
            Assert.ThrowsAny<Exception>(()=>Core.Parse(bad,"https://localhost:8443/manifest.json"));
    }

    [Fact]
    public void InspectSortsDownloadsReusedAndExtraJars()
    {
        string root=Temp();
        // notes.txt is not a JAR, so Inspect ignores it even though the manifest does not list it.
        Write(root,"mods/same.jar","same");Write(root,"config/old.cfg","old");Write(root,"mods/extra.jar","x");Write(root,"mods/notes.txt","n");
        Write(root,".worldzero-updater/downloads/mods/staged.jar","staged");
        var plan=Core.Inspect(root,Pack("2.0",Entry("mods/same.jar","same"),Entry("config/old.cfg","new"),Entry("mods/staged.jar","staged"),Entry("mods/new.jar","brand new")),Quiet,CancellationToken.None);
        // Downloads are old.cfg ("new", 3 bytes) and new.jar (9). Reused are same.jar in place (4)
        // and staged.jar in downloads (6). extra.jar is the single removal.
        Assert.Equal(2,plan.downloads);Assert.Equal(3+9,plan.downloadSize);Assert.Equal(4+6,plan.reused);Assert.Equal(1,plan.removals);
        // Listed files come in manifest order and extra JARs after them; same.jar is absent
        // because it already matches.
        Assert.Equal(new[]{"config/old.cfg","mods/staged.jar","mods/new.jar","mods/extra.jar"},plan.actions.Select(a=>a.path));
        Assert.Equal(InstallState.Outdated,plan.state);
    }

    [Fact]
    public void InspectIsCurrentOnlyWhenTheVersionIsRecorded()
    {
        // The file already matches, but no version is recorded yet.
        string root=Temp();Write(root,"mods/a.jar","a");var m=Pack("2.0",Entry("mods/a.jar","a"));
        var plan=Core.Inspect(root,m,Quiet,CancellationToken.None);
        // The single action is the empty version-only entry.
        Assert.Single(plan.actions);Assert.Equal(InstallState.Outdated,plan.state);
        // Nothing needs downloading, so From(root) is never called.
        Core.Apply(root,plan,true,Quiet,delegate{},CancellationToken.None,From(root));
        Assert.Equal("2.0",Core.ReadState(root).version);
        plan=Core.Inspect(root,m,Quiet,CancellationToken.None);
        Assert.Empty(plan.actions);Assert.Equal(InstallState.Current,plan.state);
    }

    [Fact]
    public void LockExcludesASecondHolderUntilReleased()
    {
        string root=Temp();
        // A second Lock throws while the first is held.
        using(Core.Lock(root))Assert.ThrowsAny<Exception>(()=>Core.Lock(root));
        // After dispose, Lock succeeds again.
        Core.Lock(root).Dispose();
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void ApplyReplacesFilesKeepsBackupAndRecordsVersion(bool extras)
    {
        string root=Temp(),server=Temp();
        Write(root,"config/a.cfg","old");Write(root,"mods/extra.jar","x");Write(server,"config/a.cfg","new");Write(server,"mods/b.jar","bee");
        var plan=Core.Inspect(root,Pack("2.0",Entry("config/a.cfg","new"),Entry("mods/b.jar","bee")),Quiet,CancellationToken.None);
        long last=-1,total=-1;string applying=null;
        // The log delegate captures the "Применяю" line to show the apply phase was reached.
        string backup=Core.Apply(root,plan,extras,delegate(string t){if(t.StartsWith("Применяю"))applying=t;},delegate(long d,long t){last=d;total=t;},CancellationToken.None,From(server));
        // total is 3 bytes for "new" plus 3 for "bee", and the last report equals it.
        Assert.NotNull(applying);Assert.Equal(total,last);Assert.Equal(6,total);
        Assert.Equal("new",Read(root,"config/a.cfg"));Assert.Equal("bee",Read(root,"mods/b.jar"));Assert.Equal("old",Read(backup,"config/a.cfg"));
        // With extras the extra JAR moves to the backup; without them it stays in the pack.
        Assert.Equal(extras?null:"x",Read(root,"mods/extra.jar"));Assert.Equal(extras?"x":null,Read(backup,"mods/extra.jar"));
        Assert.Equal("2.0",Core.ReadState(root).version);
    }

    [Fact]
    public void ApplySwitchesNothingWhenADownloadDoesNotMatch()
    {
        string root=Temp(),server=Temp();
        // The server's "NEW" has the expected size but not the expected hash.
        Write(root,"config/a.cfg","old");Write(server,"config/a.cfg","NEW");
        var plan=Core.Inspect(root,Pack("2.0",Entry("config/a.cfg","new")),Quiet,CancellationToken.None);
        Assert.ThrowsAny<Exception>(()=>Core.Apply(root,plan,true,Quiet,delegate{},CancellationToken.None,From(server)));
        Assert.Equal("old",Read(root,"config/a.cfg"));Assert.Equal("—",Core.ReadState(root).version);
        // No transactions folder exists, because the failure came before any journal was written.
        Assert.False(Directory.Exists(Path.Combine(root,".worldzero-updater","transactions")));
    }

    [Fact]
    public void CancelBeforeApplyingLeavesThePackAndKeepsDownloadsForTheNextCheck()
    {
        string root=Temp(),server=Temp();
        Write(root,"config/a.cfg","old");Write(server,"config/a.cfg","new");Write(server,"mods/b.jar","bee");
        var m=Pack("2.0",Entry("config/a.cfg","new"),Entry("mods/b.jar","bee"));
        var plan=Core.Inspect(root,m,Quiet,CancellationToken.None);
        var cancel=new CancellationTokenSource();var fetch=From(server);
        // The cancel fires after the first file is staged; the check at the top of the next loop
        // pass throws before b.jar is fetched.
        Assert.ThrowsAny<OperationCanceledException>(()=>Core.Apply(root,plan,true,Quiet,delegate{},cancel.Token,delegate(PackFile f,string dest,Action<long> p,CancellationToken t){fetch(f,dest,p,t);cancel.Cancel();}));
        Assert.Equal("old",Read(root,"config/a.cfg"));Assert.Null(Read(root,"mods/b.jar"));
        plan=Core.Inspect(root,m,Quiet,CancellationToken.None);
        // The staged a.cfg now counts as reused (3 bytes), leaving only b.jar to download.
        Assert.Equal(1,plan.downloads);Assert.Equal(3,plan.reused);
    }

    [Fact]
    public void RecoverRollsBackAnIncompleteTransactionOnce()
    {
        string root=Temp(),server=Temp();
        Write(root,"config/a.cfg","old");Write(root,"mods/extra.jar","x");Write(server,"config/a.cfg","new");Write(server,"mods/b.jar","bee");
        var plan=Core.Inspect(root,Pack("2.0",Entry("config/a.cfg","new"),Entry("mods/b.jar","bee")),Quiet,CancellationToken.None);
        string backup=Core.Apply(root,plan,true,Quiet,delegate{},CancellationToken.None,From(server));
        // As if the program died while switching files: the journal still says pending.
        string journal=Path.Combine(backup,".transaction");File.WriteAllText(journal,File.ReadAllText(journal).Replace("complete","pending"));
        // Restores a.cfg and extra.jar from the backup and deletes b.jar, which the journal marks
        // with '+'.
        Core.Recover(root,Quiet);
        Assert.Equal("old",Read(root,"config/a.cfg"));Assert.Equal("x",Read(root,"mods/extra.jar"));Assert.Null(Read(root,"mods/b.jar"));
        // The journal now reads "rolled back", so a second Recover leaves the newly written file
        // alone.
        Write(root,"mods/b.jar","kept");Core.Recover(root,Quiet);Assert.Equal("kept",Read(root,"mods/b.jar"));
    }
}
