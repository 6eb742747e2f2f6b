using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace DiskSpace{
partial class MainForm:Form{
    // ---------- scanning ----------
    void StartScan(string root,bool fast=false){
        if(root.Length<2)return;
        root=root.Substring(0,2)+"\\";
        if(scan!=null)scan.Cancel=true;
        drive=new DriveSnap(root);
        health=null;
        // Running as administrator turns the fast read on even when it was not asked for.
        fast=(fast||MftScanner.IsAdmin)&&MftScanner.IsNtfs(root); // fast only works on NTFS drives
        var s=new ScanData{Root=root}; scan=s;
        Send(new{type="scanStart",drive=drive.Letter,used=drive.Total-drive.Free,total=drive.Total,free=drive.Free,fast});
        var letter=drive.Letter;
        ThreadPool.QueueUserWorkItem(delegate{
            var h=Win.Health(letter);
            // A health result for a drive that is no longer shown is dropped. While the worker
            // still runs, the final summary carries the health figure instead.
            UI(delegate{ if(scan!=s){return;} health=h; if(worker==null||!worker.IsAlive){Send(Summary.Build(s,drive,true,health));} });
        });
        worker=new Thread(delegate(){
            bool done=false;
            string notice=null;
            if(fast){
                string marker=Path.Combine(App.DataDir,"index-"+Process.GetCurrentProcess().Id);
                try{
                    Directory.CreateDirectory(App.DataDir);
                    var began=DateTime.Now;
                    MftData d;
                    if(MftScanner.IsAdmin){ d=MftScanner.Read(root,s); }
                    else{
                        // the app isn't running as administrator - one copy of itself does the reading
                        s.NowIn="waiting for your OK"; fastMarker=marker+".go";
                        int code=Program.RunElevated("--mft "+root.Substring(0,2)+" \""+marker+"\"");
                        if(code==-2) throw new Exception("You said no in Windows' permission window - read the normal way instead.");
                        if(code!=0||!File.Exists(marker)) throw new Exception("Fast scan did not work"+(File.Exists(marker+".err")?" ("+File.ReadAllText(marker+".err")+")":"")+" - read the normal way instead.");
                        // The elevated copy writes the .go file when it starts reading, so timing
                        // from its write time leaves out the wait at the permission window.
                        try{if(File.Exists(marker+".go"))began=File.GetLastWriteTime(marker+".go");}catch{}
                        d=MftData.Load(marker);
                    }
                    if(!s.Cancel){
                        MftScanner.Build(s,d);
                        s.Seconds=Math.Max(s.Seconds,(DateTime.Now-began).TotalSeconds);
                        done=true;
                    }
                }
                catch(Exception ex){
                    App.Log("fast scan: "+ex);
                    // Messages that already say "normal way" are shown as they are; any other
                    // error is wrapped in the same advice.
                    notice=ex.Message.Contains("normal way")?ex.Message:("Fast scan did not work ("+ex.Message+") - read the normal way instead.");
                }
                finally{
                    fastMarker=null;
                    try{File.Delete(marker);}catch{}
                    try{File.Delete(marker+".err");}catch{}
                    try{File.Delete(marker+".go");}catch{}
                }
                if(!done && !s.Cancel){
                    // A fresh ScanData, so nothing half-built by the fast read mixes with the
                    // folder walk.
                    var old=s; s=new ScanData{Root=root};
                    // Only while no other scan has started since.
                    UI(()=>{ if(scan==old) scan=s; });
                    Thread.Sleep(50);
                }
            }
            if(notice!=null){ var n=notice; UI(()=>{ Send(new{type="notice",text=n}); }); }
            if(!done){ try{ Scanner.Run(s); }catch(Exception ex){ App.Log("scan: "+ex); } }
            var fin=s;
            UI(delegate{
                // if the user moved on to another drive meanwhile, don't touch the screen
                if(scan!=fin||fin.Cancel){return;}
                tick.Stop();
                var summ=Summary.Build(fin,drive,true,health); summ["fast"]=done;
                Send(summ);
                TempInfo();
                quietLast=DateTime.Now;
                // Setting DS_NOLIVE to any value turns off watching for changes.
                if(Environment.GetEnvironmentVariable("DS_NOLIVE")==null) Watch(drive.Letter);
                long used=drive.Total-drive.Free; string l=drive.Letter;
                // The letter and the used figure are taken now, because drive can be replaced
                // before the save runs.
                ThreadPool.QueueUserWorkItem(delegate{ Snapshots.Save(fin,l,used); });
            });
        });
        worker.IsBackground=true; worker.Priority=ThreadPriority.BelowNormal; worker.Start();
        tick.Start();
    }

    void TempInfo(bool onlyIfChanged=false){
        if(tempBusy) return;
        tempBusy=true;
        ThreadPool.QueueUserWorkItem(delegate{
            // If Measure throws, the six figures stay zero, and that is sent unless onlyIfChanged
            // is set.
            long[] m=new long[6]; bool ok=true;
            try{ m=TempFiles.Measure(); }
            catch(Exception ex){ ok=false; App.Log("temp: "+ex); }
            tempBusy=false;
            if(!ok&&onlyIfChanged)return;        // the folder could not be counted - keep what is already on screen
            // Moves under 1048576 bytes (1 MiB) in both the total and the old part are not sent.
            // For example, 300 KB of growth stays unshown.
            if(onlyIfChanged && Math.Abs(m[0]-tempLast)<1048576 && Math.Abs(m[2]-tempOldLast)<1048576) return;
            tempLast=m[0]; tempOldLast=m[2];
            UI(delegate{ Send(new{type="temp",path=TempFiles.Dir??"",bytes=m[0],files=m[1],old=m[2],oldFiles=m[3],fresh=m[4],freshFiles=m[5]}); });
        });
    }
    void TempClean(bool newer){
        if(tempBusy||TempFiles.Dir==null)return;
        tempBusy=true;
        Send(new{type="busy",text="Cleaning temporary files..."});
        ThreadPool.QueueUserWorkItem(delegate{
            long[] r=new long[4];
            try{ r=TempFiles.Clean(newer); }
            catch(Exception ex){ App.Log("temp clean: "+ex); }
            string letter=Path.GetPathRoot(TempFiles.Dir).Substring(0,2);
            if(r[0]>0){ Store.AddFreed(letter,r[0],"Temporary files"); DeletedLog.Add("",r[0],"Temporary files - "+r[1]+" deleted for good (not in the Recycle Bin)"); }
            // tempBusy must be cleared before the UI call below, or the TempInfo() there would
            // return at once without reading the folder.
            tempBusy=false;
            UI(delegate{
                Send(new{type="tempDone",freed=r[0],deleted=r[1],skipped=r[2],fresh=r[3],newer});
                // the folder's size went down - read it now instead of waiting for the watcher to allow a look
                TempInfo();
                // The header is refreshed only if the temporary folder is on the drive on screen.
                if(scan!=null && drive!=null && string.Equals(drive.Letter,letter,StringComparison.OrdinalIgnoreCase)){
                    drive=new DriveSnap(drive.Letter+"\\");
                    Send(Summary.Build(scan,drive,true,health));
                }
            });
        });
    }
    void Progress(){
        var s=scan; if(s==null||drive==null)return;
        var mf=fastMarker;
        // This must match the text set when waiting starts, word for word, or the status never
        // moves on.
        if(mf!=null&&s.NowIn=="waiting for your OK"&&File.Exists(mf)) s.NowIn="reading the drive's index";
        Send(new{type="progress",files=s.ProgressFiles,bytes=s.ProgressBytes,used=drive.Total-drive.Free,folder=s.NowIn});
    }
    Dictionary<string,object> Folder(string path){
        var o=new Dictionary<string,object>{{"type","folder"},{"path",path}};
        var n=Scanner.Find(scan,path);
        var items=new List<Dictionary<string,object>>();
        if(n!=null){
            // At most 300 folders and 200 files are listed, but filesHere and bytesHere count
            // every file.
            foreach(var k in n.Kids.Take(300)){
                string p=k.FullPath();
                items.Add(new Dictionary<string,object>{{"name",k.Name},{"path",p},{"dir",true},{"size",k.Size},{"files",k.Files},
                    {"cat",Scanner.Dominant(k)},{"protected",Safety.Protected(p+"\\")},{"denied",k.Denied}});
            }
            // files sitting directly in this folder
            long fb=0; int fc=0; var fl=new List<Dictionary<string,object>>();
            // the Windows-folder flag, as the scanner sets it for this folder
            bool inWin=(path.TrimEnd('\\')+"\\").ToLowerInvariant().StartsWith(Path.Combine(scan.Top.Name,"Windows\\").ToLowerInvariant());
            try{ foreach(var f in Directory.EnumerateFiles(path)){
                // A file that can't be read counts as 0 bytes.
                long sz=0; try{sz=new FileInfo(f).Length;}catch{}
                fb+=sz; fc++;
                fl.Add(new Dictionary<string,object>{{"name",Path.GetFileName(f)},{"path",f},{"dir",false},{"size",sz},
                    {"cat",Cats.Of(Path.GetFileName(f),inWin)},{"protected",Safety.Protected(f)}});
            }}catch{}
            items.AddRange(fl.OrderByDescending(f=>(long)f["size"]).Take(200));
            o["size"]=n.Size; o["filesHere"]=fc; o["bytesHere"]=fb;
            // how to get back up: the names along the way
            var crumbs=new List<Dictionary<string,object>>();
            for(Node c=n;c!=null;c=c.Parent)
                crumbs.Insert(0,new Dictionary<string,object>{{"name",c.Parent==null?c.Name.TrimEnd('\\'):c.Name},{"path",c.FullPath()}});
            o["crumbs"]=crumbs;
        }
        o["items"]=items;
        return o;
    }

    // Something inside a drive changed: remember which folders, look at them in a moment. Safe to call from any thread.
    // While we are reading the drive the changes also go in a separate box and are sorted out once the reading is done.
    void Dirty(string path){
        string d; try{ d=Path.GetDirectoryName(path); }
        catch{ int i=(path??"").LastIndexOf('\\'); if(i<3)return; d=path.Substring(0,i); }
        if(d==null)return;
        // dirtyQuiet collects only while a quiet read is running.
        lock(dirty){ dirty.Add(d); if(quietRunning) dirtyQuiet.Add(d); }
    }
    // go through the folders that have changed and put their figures right
    void ApplyDirty(bool afterQuiet=false){
        var s=scan; if(s==null||(worker!=null&&worker.IsAlive))return;
        List<string> list; bool all;
        lock(dirty){ list=dirty.ToList(); dirty.Clear(); all=dirtyAll; dirtyAll=false; }
        // The list is already cleared, so the changes are left to a full read. After a quiet read
        // it does not schedule another, which avoids a loop.
        if(list.Count>DirtyMax){ if(!afterQuiet){changeLast=DateTime.Now;QuietSettle();} return; }  // too much - read the lot - later
        bool any=false;
        var sw=Stopwatch.StartNew();
        // Shorter paths first, so a folder is refreshed before the folders inside it. Entries past
        // the 120 ms budget are dropped here and left to a whole-drive read.
        foreach(var d in list.OrderBy(x=>x.Length)){
            if(sw.ElapsedMilliseconds>120){
                if(afterQuiet){ break; }   // the next quiet read sorts it out
                changeLast=DateTime.Now; QuietSettle(); break; }
            try{ if(Scanner.Refresh(s,d))any=true; }
            catch(Exception ex){ App.Log("refresh "+d+": "+ex.Message); all=true; }
        }
        if(any){ treeChanged=true; changeLast=DateTime.Now; }
        if(any||all) QuietLater(all);
    }
    // no change for a little while = read the whole drive afresh, so nothing drifts
    void QuietSettle(){
        if(quietT==null) quietT=new System.Threading.Timer(delegate{ UI(delegate{Quiet();}); },null,Timeout.Infinite,Timeout.Infinite);
        quietT.Change(7000,Timeout.Infinite);
    }
    void QuietLater(bool now){
        if(quietT==null) quietT=new System.Threading.Timer(delegate{ UI(delegate{Quiet();}); },null,Timeout.Infinite,Timeout.Infinite);
        int when=now?1500:8000;
        double since=(DateTime.Now-quietLast).TotalSeconds;
        // For example, if the last full read was 100 s ago, the wait becomes max(8000, 500000) =
        // 500 s. A request with now set ignores this limit.
        if(!now && since<600) when=Math.Max(when,(int)((600-since)*1000));   // not more than about every 10 minutes
        quietT.Change(when,Timeout.Infinite);
    }
    void Quiet(){
        var cur=scan; if(cur==null||quietRunning||closing||(worker!=null&&worker.IsAlive))return;
        var sinceChange=DateTime.Now-changeLast;
        // 6 s here against the 7 s timer, so a steady stream of changes keeps pushing the read
        // back.
        if(sinceChange.TotalSeconds<6){ QuietSettle(); return; }   // changed a moment ago - wait until it has settled
        quietRunning=true; quietLast=DateTime.Now;
        string root=cur.Root;
        // Cleared before the read starts, so dirtyQuiet holds only changes made while this read
        // runs.
        lock(dirty){ dirtyQuiet.Clear(); }   // changes from here on are remembered AND counted
        var bg=new Thread(()=>{
            var ns=new ScanData{Root=root};
            try{ Scanner.Run(ns); }catch(Exception ex){ App.Log("quiet read: "+ex.Message); ns=null; }
            UI(()=>{
                quietRunning=false;
                // quietRunning is cleared first in every case. The result is thrown away if the
                // drive changed, the form is closing or a full scan is running.
                if(ns==null||scan!=cur||closing||(worker!=null&&worker.IsAlive)){return;}
                scan=ns;
                // the changes that came while we were reading: give them a thorough look now too
                lock(dirty){ foreach(var d in dirtyQuiet) dirty.Add(d); dirtyQuiet.Clear(); }
                ApplyDirty(true);     // the batch goes straight away - no need to wait a second more
                treeChanged=true;
                BinCheck();
            });
        }){IsBackground=true,Priority=ThreadPriority.Lowest};
        bg.Start();
    }
    // a little while for a burst of changes to finish - the screen lags no more than about half a second, and the work is batched
    void Soon(){
        // Watcher events come on pool threads. The exchange lets only one timer be pending at a
        // time.
        if(Interlocked.Exchange(ref soonSet,1)==1) return;    // one is already on its way
        // The wait is 400 to 500 ms: a look 50 ms ago gives 450 ms, and 300 ms ago or longer gives
        // 400 ms.
        int wait=Math.Max(400,500-(int)(DateTime.Now-lastLook).TotalMilliseconds);
        // The flag is reset before the UI work, so changes made during ApplyDirty schedule another
        // pass.
        if(soon==null) soon=new System.Threading.Timer(delegate{ Interlocked.Exchange(ref soonSet,0); UI(delegate{lastLook=DateTime.Now;ApplyDirty();BinCheck();}); },null,wait,Timeout.Infinite);
        else soon.Change(wait,Timeout.Infinite);
    }
    // watch the usual places for changes so the figures can be put right - Windows only says it gave up, no other detail, so the whole drive is looked at again
    void Watch(string letter){
        // The old watchers are stopped before new ones start, so switching drives does not report
        // events twice.
        foreach(var ws in watchers){ try{ ws.EnableRaisingEvents=false; ws.Dispose(); }catch{} }
        watchers.Clear();
        string sid=""; try{ sid=WindowsIdentity.GetCurrent().User.Value; }catch{}
        var targets=new List<KeyValuePair<string,bool>>();   // path, include subfolders
        foreach(var d in DriveSnap.All()){
            // The user's own folder in the bin, found by SID, is preferred. Without it, the whole
            // bin folder is watched.
            string mine=d.Letter+"\\$Recycle.Bin\\"+sid, bin=d.Letter+"\\$Recycle.Bin";
            if(sid!="" && Directory.Exists(mine)) targets.Add(new KeyValuePair<string,bool>(mine,true));
            else if(Directory.Exists(bin)) targets.Add(new KeyValuePair<string,bool>(bin,true));
        }
        string tmp=TempFiles.Dir;
        if(!string.IsNullOrEmpty(tmp)&&Directory.Exists(tmp)) targets.Add(new KeyValuePair<string,bool>(tmp,true));
        targets.Add(new KeyValuePair<string,bool>(letter+"\\",true));   // the drive itself
        foreach(var t in targets){
            try{
                // Length 3 means a drive top such as "C:\". There only names are watched, not size
                // changes.
                bool top=t.Key.Length==3;   // the top of the drive itself
                var w=new FileSystemWatcher(t.Key){IncludeSubdirectories=t.Value,InternalBufferSize=65536,
                    NotifyFilter=top?(NotifyFilters.FileName|NotifyFilters.DirectoryName):(NotifyFilters.FileName|NotifyFilters.DirectoryName|NotifyFilters.Size)};
                string own=App.DataDir;
                // Changes under App.DataDir, where the marker files live, are ignored so the app's
                // own files do not set off refreshes.
                FileSystemEventHandler ch=(o,e)=>{ try{ if(own==null||!e.FullPath.StartsWith(own,StringComparison.OrdinalIgnoreCase)){Dirty(e.FullPath);Soon();} }catch{} };
                // Renamed gives names relative to the watched folder. This builds the prefix with
                // exactly one backslash.
                string prefix=t.Key.TrimEnd('\\')+"\\";
                w.Deleted+=ch; w.Created+=ch; w.Changed+=ch;
                w.Renamed+=(o,e)=>{ try{ Dirty(prefix+e.OldName);Dirty(prefix+e.Name);Soon();}catch{} };
                // Windows gives no detail here, so the whole drive is marked for a fresh read.
                w.Error+=(o,e)=>{ lock(dirty){dirtyAll=true;} Soon(); };
                w.EnableRaisingEvents=true;
                watchers.Add(w);
            }catch(Exception ex){ App.Log("watch "+t.Key+": "+ex.Message); }
        }
    }
    // something has been removed from the indexed tree: take it out of the counts, the biggest-files list and the history over there
    void Forget(string path,long size,DateTime? changed=null){
        var s=scan; if(s==null)return;
        var parent=Scanner.Find(s,Path.GetDirectoryName(path));
        int c=Cats.Of(Path.GetFileName(path),(Path.GetDirectoryName(path)+"\\").ToLowerInvariant().StartsWith(Path.Combine(s.Top.Name,"Windows\\").ToLowerInvariant()));
        // The size comes off every folder up to the top. If the parent is not in the tree, only
        // the drive totals change.
        for(Node n=parent;n!=null;n=n.Parent){ n.Size-=size;n.Files--;n.Cat[c]-=size; }
        s.Bytes-=size;s.Files--;s.Cat[c]-=size;s.CatCount[c]--;
        if(changed==null){ var rec=s.Biggest.Concat(s.Installers).FirstOrDefault(f=>string.Equals(f.Path,path,StringComparison.OrdinalIgnoreCase)); if(rec!=null)changed=rec.Changed; }
        if(changed!=null){
            // This is the number of calendar months back: a file changed four months ago goes in
            // slot 4. Future dates and dates 12 or more months back are skipped.
            var now=DateTime.Now; int monthsBack=now.Year*12+now.Month-(changed.Value.Year*12+changed.Value.Month);
            if(monthsBack>=0&&monthsBack<12)s.Month[monthsBack]=Math.Max(0,s.Month[monthsBack]-size);
        }
        s.Biggest.RemoveAll(f=>string.Equals(f.Path,path,StringComparison.OrdinalIgnoreCase));
        foreach(var list in s.MonthTop) list.RemoveAll(f=>string.Equals(f.Path,path,StringComparison.OrdinalIgnoreCase));
        if(s.Installers.RemoveAll(f=>string.Equals(f.Path,path,StringComparison.OrdinalIgnoreCase))>0) s.OldInstallers=Math.Max(0,s.OldInstallers-size);
        s.Large.RemoveAll(f=>string.Equals(f.Key,path,StringComparison.OrdinalIgnoreCase));
        // 1L<<30 is 1 GiB, the size at which a file counts as big.
        if(size>=1L<<30){ s.BigCount--; if(parent!=null)parent.Big--; }
        drive=new DriveSnap(drive.Letter+"\\");    // the figures at the top move with it
    }

    // ---------- clean-up ----------
    void Recycle(string path){
        // A folder counts as its size in the scan, and a file that can't be read as 0.
        bool dir=Directory.Exists(path);
        long sz=0; try{sz=dir?Scanner.Find(scan,path).Size:new FileInfo(path).Length;}catch{}
        string err=Win.Recycle(path);
        // A folder leaves the tree with everything under it when its parent is read again.
        if(err==null){ if(dir){ try{Scanner.Refresh(scan,Path.GetDirectoryName(path.TrimEnd('\\')));}catch{} } else Forget(path,sz); Store.AddFreed(drive.Letter,sz,Path.GetFileName(path)); DeletedLog.Add(path,sz,"Clean up"); }
        Send(new{type="done",what="recycle",ok=err==null,error=err,path,size=sz});
        if(err==null) Send(Summary.Build(scan,drive,true,health));
    }

    // What has been deleted here, and where each thing is now
    void DeletedList(){
        ThreadPool.QueueUserWorkItem(delegate{
            var bin=Bin.All();
            var rows=new List<Dictionary<string,object>>();
            var used=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var log=DeletedLog.All();
            // The record of what we put back, so the same one is not listed as something that was "emptied" later
            var back=new Dictionary<string,string>();
            // "RESTORED " is 9 characters, so the key is the original deletion time plus the
            // lowercased path, as written by RestoreOne.
            foreach(var l in log){ if(l[2].StartsWith("RESTORED ")) back[l[2].Substring(9)+"|"+l[3].ToLowerInvariant()]=l[0]; }
            foreach(var l in log.Where(x=>!x[2].StartsWith("RESTORED ")).Reverse().Take(400)){
                DateTime when; DateTime.TryParse(l[0],null,System.Globalization.DateTimeStyles.RoundtripKind,out when);
                long sz; long.TryParse(l[1],out sz);
                string path=l[3];
                // Each bin item is claimed by one record only. The match needs the same path and a
                // gap under 300 s, and the closest one wins.
                var item=path==""?null:bin.Where(x=>!used.Contains(x.Info)&&
                    string.Equals(x.From,path,StringComparison.OrdinalIgnoreCase)&&
                    Math.Abs((x.When-when).TotalSeconds)<300).OrderBy(x=>Math.Abs((x.When-when).TotalSeconds)).FirstOrDefault();
                if(item!=null)used.Add(item.Info);
                string restoredAt;
                back.TryGetValue(l[0]+"|"+path.ToLowerInvariant(),out restoredAt);
                string state;
                // An empty path is a temporary-files clean-up, which is deleted for good.
                if(path=="")state="gone";
                else if(restoredAt!=null)state="restored";
                else if(item!=null)state="bin";
                else if(File.Exists(path)||Directory.Exists(path))state="back";
                else state="emptied";
                rows.Add(new Dictionary<string,object>{{"when",l[0]},{"size",sz},{"from",l[2]},{"path",path},{"state",state},{"back",restoredAt??""}});
            }
            UI(()=>Send(new{type="deletedList",items=rows}));
        });
    }
    // Put one thing back
    void RestoreOne(string path,string whenText){
        Send(new{type="busy",text="Putting it back..."});
        ThreadPool.QueueUserWorkItem(delegate{
            DateTime when; DateTime.TryParse(whenText,null,System.Globalization.DateTimeStyles.RoundtripKind,out when);
            var item=Bin.Find(Bin.All(),path,when);
            string to=path;
            string err=item==null?"It is not in the Recycle Bin any more (the bin was emptied, or it was already put back)."
                               :Bin.Restore(item,out to);
            // Mark it so it is never listed as "emptied" here later
            if(err==null) DeletedLog.Add(path,item.Size,"RESTORED "+whenText);
            // If these were a program's leftovers, say that the program is listed again
            string appName=err==null? LeftRecs.NameFor(path):null;
            // The place it was put back to is marked changed so its figures are counted again.
            UI(()=>{ Send(new{type="restored",ok=err==null,error=err,path=path,to}); Dirty(to);Soon(); DeletedList(); if(appName!=null) Send(new{type="notice",text=appName+"'s leftovers are back - Talvirio Uninstaller > Leftovers lists "+appName+" again"}); });
        });
    }
    void SendKept(){ Send(new{type="kept",paths=Kept.All()}); }
}
}
