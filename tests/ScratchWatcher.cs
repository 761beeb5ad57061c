using System; using System.IO; using System.Threading; using Xunit; using Xunit.Abstractions;
namespace CysaLia.Tests {
public class ScratchWatcher {
    private readonly ITestOutputHelper o; public ScratchWatcher(ITestOutputHelper o){this.o=o;}
    [Fact] public void Watch() {
        string d = Path.Combine(Path.GetTempPath(), "scratchw-"+Guid.NewGuid().ToString("N")); Directory.CreateDirectory(d);
        File.WriteAllText(Path.Combine(d,"a.txt"),"a");
        var w = new CysaLiaLib.RALRETOWatcher.RALRETOLocalWatcher(d);
        var log = new System.Collections.Concurrent.ConcurrentQueue<string>();
        w.FileCreated += (s,e)=>log.Enqueue("created "+e.Info.FullName);
        w.FileChanged += (s,e)=>log.Enqueue("changed "+e.Info.FullName);
        w.FileDeleted += (s,e)=>log.Enqueue("deleted "+e.Info.FullName);
        w.FileRenamed += (s,e)=>log.Enqueue("renamed "+e.OldFileInfo.FullName+" "+e.Info.FullName);
        w.FileMoved += (s,e)=>log.Enqueue("moved "+e.OldFileInfo.FullName+" "+e.Info.FullName);
        w.DirectoryCreated += (s,e)=>log.Enqueue("dcreated "+e.Info.FullName);
        w.Error += (s,e)=>log.Enqueue("error "+e.GetException());
        w.Start();
        Thread.Sleep(500);
        File.WriteAllText(Path.Combine(d,"a.txt"),"changed");
        File.WriteAllText(Path.Combine(d,"b.txt"),"new");
        Directory.CreateDirectory(Path.Combine(d,"D"));
        Thread.Sleep(1500);
        File.Move(Path.Combine(d,"b.txt"), Path.Combine(d,"D","b.txt"));
        File.Move(Path.Combine(d,"a.txt"), Path.Combine(d,"c.txt"));
        w.FileCopy(Path.Combine(d,"c.txt"), Path.Combine(d,"internal.txt"), DateTime.MinValue, DateTime.MinValue, false);
        Thread.Sleep(2500);
        File.Delete(Path.Combine(d,"c.txt"));
        Thread.Sleep(2000);
        foreach (var l in log) o.WriteLine(l);
        o.WriteLine("enabled "+w.Enabled);
        Assert.True(false);
    }
}}
