/*
 * Keeps a JSON list of install records in an IStore under "installs", plus a capped per-game event
 * log under "modlog". Load reads and checks every record, dropping any that fails a field or path
 * check, and the lookups (by id, by job, by entry path) all rescan that fresh load. Changes go
 * through Update, which loads, lets a callback edit the list, and saves it back while holding a
 * Gate shared by every InstallRegistry. ModLog builds entries with Entry, and Append adds them by
 * reading, appending, trimming to the cap and writing under its own Gate.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Timers;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using System.Web.Script.Serialization;
using System.Drawing.Imaging;
namespace FenviZa.Client {
  // Records every install this client made, so a mod can be found by its job or by one of its entries.
  // Changes run under its own Gate, one Load and one Save at a time.
  internal sealed class InstallRegistry:IInstallRegistry {
    public const string IdPattern="^[0-9a-f]{32}$";
    public const string Sha256Pattern="^[0-9a-f]{64}$";
    public const string RevPattern="^[0-9a-f]{16}$";
    /// <summary>
    /// Accepts only whole-second UTC stamps written with a "+00:00" offset, such as
    /// 2000-01-02T03:04:05+00:00; LatestOfJob relies on this fixed width.
    /// </summary>
    public const string IsoPattern=@"^[0-9]{4}-[0-9]{2}-[0-9]{2}T[0-9]{2}:[0-9]{2}:[0-9]{2}\+00:00$";
    /// <summary>
    /// Static, so two registries over different stores still serialize against each other; Load
    /// takes it again inside Update, which Monitor allows on the same thread.
    /// </summary>
    private static readonly object Gate=new object();
    private readonly IStore _store;
    private readonly Func<string,string> _currentDir;
    public InstallRegistry(IStore store,Func<string,string> currentDir) {
      if(store==null)throw new ArgumentNullException("store");
      // A null currentDir becomes a function that always returns null, and with it FindByEntry
      // always returns null.
      _store=store;_currentDir=currentDir??delegate{return null;};
    }
    // Saved records, in save order.
    public IList<InstallItem> Items() {
      var o=new List<InstallItem>();
      foreach(Rec r in Load()) o.Add(ToItem(r));
      return o;
    }
    // The latest mod a job installed, or null.
    public InstallItem FindByJob(string jobId) {
      Rec r=LatestOfJob(jobId);
      return r==null?null:ToItem(r);
    }
    // The record covering rel.
    public InstallItem FindByEntry(string game,string rel) {
      if(game==null||String.IsNullOrEmpty(rel))return null;
      // The rel is resolved against the game's current directory, while stored entries are
      // resolved against their own Root, so a match means both name the same path.
      string cur=_currentDir(game);
      if(cur==null)return null;  // no current dir, so nothing there is ours
      string target;
      try{target=SafePath.Under(cur,rel);}
      catch(Exception){return null;}
      foreach(Rec r in Load()) {
        if(r.Game!=game)continue;
        foreach(EntryRec en in r.Entries) {
          string p;
          try{p=SafePath.Under(r.Root,en.Rel);}catch(Exception){continue;}
          // Paths are compared case-insensitively, and the first matching record in save order
          // wins even if a later one also lists the path.
          if(String.Equals(p,target,StringComparison.OrdinalIgnoreCase))return ToItem(r);
        }
      }
      return null;
    }
    // The newest record of a job, or null.
    internal Rec LatestOfJob(string jobId) {
      if(jobId==null)return null;
      Rec best=null;
      foreach(Rec r in Load()) {
        if(r.Source=="job"&&r.JobId==jobId) {
          // installedAt is a fixed-layout UTC string, so byte order is time order.
          if(best==null||String.CompareOrdinal(r.InstalledAt,best.InstalledAt)>=0)best=r;
        }
      }
      return best;
    }
    // Every record a job installed, in save order.
    internal List<Rec> OfJob(string jobId) {
      var o=new List<Rec>();
      if(jobId==null)return o;
      foreach(Rec r in Load())if(r.Source=="job"&&r.JobId==jobId)o.Add(r);
      return o;
    }
    internal Rec Get(string id) {
      foreach(Rec r in Load())if(r.Id==id)return r;
      return null;
    }
    // One change as one Load + one Save, under the Gate.
    internal void Update(Action<List<Rec>> change) {
      lock(Gate) {
        List<Rec> all=Load();
        // If change throws, Save is skipped and the store keeps its old content.
        change(all);
        Save(all);
      }
    }
    // Drops the record whose id this is.
    public bool Remove(string id) {
      bool found=false;
      // RemoveAll drops every record with that id, and found is true if at least one went.
      Update(delegate(List<Rec> all){found=all.RemoveAll(delegate(Rec r){return r.Id==id;})>0;});
      return found;
    }
    // Reads every record, skipping ones that fail the checks.
    internal List<Rec> Load() {
      var o=new List<Rec>();
      string text;
      lock(Gate)text=_store.Read("installs");
      if(String.IsNullOrEmpty(text))return o;
      var js=NewJs();
      Dictionary<string,object> doc;
      try{doc=js.DeserializeObject(text) as Dictionary<string,object>;}
      catch(Exception){Log.Warn("installs: installs.json is not valid JSON, ignored");return o;}
      // A document that parses but is not an object, or lacks an items array, reads as empty
      // without a warning.
      object[] items=doc!=null&&doc.TryGetValue("items",out var o1)?o1 as object[]:null;
      if(items==null)return o;
      int bad=0;
      foreach(object item in items) {
        var d=item as Dictionary<string,object>;
        Rec r=Parse(d);
        if(r==null){bad++;continue;}
        o.Add(r);
      }
      if(bad>0)Log.Warn("installs: {0} item(s) failed the checks and were ignored",bad);
      return o;
    }
    private static Rec Parse(Dictionary<string,object> d) {
      if(d==null)return null;
      var r=new Rec();
      r.Id=S(d,"id");r.Game=S(d,"game");r.Source=S(d,"source");r.JobId=S(d,"jobId");
      r.Name=S(d,"name");r.InstalledAt=S(d,"installedAt");r.Root=S(d,"root");
      if(r.Id==null||!RpcArgs.FullMatch(IdPattern,r.Id))return null;
      if(GameRules.Get(r.Game)==null)return null;
      if(r.Source!="job"&&r.Source!="import")return null;
      if(r.Source=="job"&&(r.JobId==null||!RpcArgs.FullMatch(IdPattern,r.JobId)))return null;
      // An import record must have no jobId, so jobId is set exactly when the source is "job".
      if(r.Source!="job"&&r.JobId!=null)return null;
      if(String.IsNullOrEmpty(r.Name)||r.Name.Length>255)return null;
      if(r.InstalledAt==null||!RpcArgs.FullMatch(IsoPattern,r.InstalledAt))return null;
      string norm=GameFs.NormalizeDir(r.Root);
      // Root must already be in NormalizeDir's form; a root that would normalize to a different
      // string is refused instead of rewritten.
      if(norm==null||!String.Equals(norm,r.Root,StringComparison.Ordinal))return null;
      string root=r.Root;
      object[] ents=Arr(d,"entries");
      // Each record needs between 1 and 8 entries, while the files array may be empty but must be
      // present.
      if(ents==null||ents.Length==0||ents.Length>8)return null;
      foreach(object e in ents) {
        var en=e as Dictionary<string,object>;
        if(en==null)return null;
        var t=new EntryRec();
        t.Rel=S(en,"rel");
        string type=S(en,"type");
        if(type!="dir"&&type!="file")return null;
        t.IsDir=type=="dir";
        if(!RelOk(root,t.Rel))return null;
        r.Entries.Add(t);
      }
      object[] fs=Arr(d,"files");
      if(fs==null)return null;
      foreach(object f in fs) {
        var fd=f as Dictionary<string,object>;
        if(fd==null)return null;
        var fr=new FileRec();
        fr.Rel=S(fd,"rel");fr.Sha256=S(fd,"sha256");
        // Size must be a whole, non-negative number; for example 4096.0 passes as 4096, and 4096.5
        // rejects the whole record.
        if(!fd.TryGetValue("size",out var o)||!TryLong(o,out fr.Size)||fr.Size<0)return null;
        if(!RelOk(root,fr.Rel)||fr.Sha256==null||!RpcArgs.FullMatch(Sha256Pattern,fr.Sha256))return null;
        r.Files.Add(fr);
      }
      // The artifact block is optional; a missing or out-of-range round (not 1 to 99999) leaves
      // Round at 0 rather than rejecting the record.
      var art=d.TryGetValue("artifact",out var o2)?o2 as Dictionary<string,object>:null;
      if(art!=null) {
        r.ArtifactName=S(art,"name");r.ArtifactSha256=S(art,"sha256");r.Rev=S(art,"rev");
        if(art.TryGetValue("round",out var o3)&&TryLong(o3,out long rd)&&rd>0&&rd<100000)r.Round=(int)rd;
      }
      return r;
    }
    // rel must be a bounded name without '/' that stays under root.
    private static bool RelOk(string root,string rel) {
      // A forward slash is refused outright, so each rel stays a single name, and SafePath.Under
      // must accept it under root without throwing.
      if(String.IsNullOrEmpty(rel)||rel.Length>1024||rel.IndexOf('/')>=0)return false;
      try{SafePath.Under(root,rel);return true;}catch(Exception){return false;}
    }
    // Refuses a record that escapes its root.
    private void Save(List<Rec> all) {
      var items=new List<object>();
      foreach(Rec r in all) {
        // All entries of all records are resolved before anything is written, so one escaping
        // entry throws and leaves the stored file unchanged.
        foreach(EntryRec en in r.Entries)SafePath.Under(r.Root,en.Rel);
        var o=new Dictionary<string,object>(StringComparer.Ordinal);
        o["id"]=r.Id;o["game"]=r.Game;o["source"]=r.Source;o["jobId"]=r.JobId;
        o["name"]=r.Name;o["installedAt"]=r.InstalledAt;o["root"]=r.Root;
        var es=new List<object>();
        foreach(EntryRec en in r.Entries) {
          var e=new Dictionary<string,object>(StringComparer.Ordinal);
          e["rel"]=en.Rel;e["type"]=en.IsDir?"dir":"file";
          es.Add(e);
        }
        o["entries"]=es;
        var fs=new List<object>();
        foreach(FileRec f in r.Files) {
          var fo=new Dictionary<string,object>(StringComparer.Ordinal);
          fo["rel"]=f.Rel;fo["size"]=f.Size;fo["sha256"]=f.Sha256;
          fs.Add(fo);
        }
        o["files"]=fs;
        var art=new Dictionary<string,object>(StringComparer.Ordinal);
        art["name"]=r.ArtifactName;art["sha256"]=r.ArtifactSha256;art["rev"]=r.Rev;
        // Round 0 is written as null, which Parse reads back as 0, so the value survives a round
        // trip.
        art["round"]=r.Round>0?(object)r.Round:null;
        o["artifact"]=art;
        items.Add(o);
      }
      var doc=new Dictionary<string,object>(StringComparer.Ordinal);
      doc["v"]=1;doc["items"]=items;
      // Every Save rewrites the whole document with version 1, so any unknown fields in the old
      // file are dropped.
      _store.Write("installs",NewJs().Serialize(doc));
    }
    /// <summary>
    /// Only the entry names reach the caller; files, hashes and artifact details stay internal.
    /// </summary>
    internal static InstallItem ToItem(Rec r) {
      var o=new InstallItem();
      o.Id=r.Id;o.Game=r.Game;o.Source=r.Source;o.JobId=r.JobId;
      o.Name=r.Name;o.Root=r.Root;o.InstalledAt=r.InstalledAt;
      var rels=new List<string>();
      foreach(EntryRec e in r.Entries)rels.Add(e.Rel);
      o.Entries=rels;
      return o;
    }
    private static string S(Dictionary<string,object> d,string k) {
      return d.TryGetValue(k,out var o)?o as string:null;
    }
    private static object[] Arr(Dictionary<string,object> d,string k) {
      if(!d.TryGetValue(k,out var o))return null;
      var a=o as object[];if(a!=null)return a;
      // Arrays can arrive as object[] or ArrayList; both are returned as object[], anything else
      // as null.
      var l=o as ArrayList;return l!=null?l.ToArray():null;
    }
    private static bool TryLong(object o,out long n) {
      n=0;
      if(o is int)n=(int)o;
      else if(o is long)n=(long)o;
      else if(o is decimal) {
        var m=(decimal)o;
        if(m!=Decimal.Truncate(m))return false;
        n=(long)m;
      }
      else if(o is double) {
        var m=(double)o;
        // Doubles beyond ±9e15 are refused, which keeps them inside the range where a double still
        // holds every whole number exactly before the cast to long.
        if(m!=Math.Floor(m)||m>9e15||m<-9e15)return false;
        n=(long)m;
      }
      else return false;
      return true;
    }
    private static JavaScriptSerializer NewJs() {
      // Caps input at 64 MiB and nesting at 32 levels, so an oversized or deeply nested file fails
      // to parse and Load treats it as invalid.
      return new JavaScriptSerializer{MaxJsonLength=64*1024*1024,RecursionLimit=32};
    }
    internal sealed class Rec {
      public string Id,Game,Source,JobId,Name,InstalledAt,Root;
      public string ArtifactName,ArtifactSha256,Rev;
      public int Round;
      public List<EntryRec> Entries=new List<EntryRec>();
      public List<FileRec> Files=new List<FileRec>();
      public bool HasEntry(string rel) {
        // Like FindByEntry, this compares names ignoring case.
        foreach(EntryRec e in Entries)if(String.Equals(e.Rel,rel,StringComparison.OrdinalIgnoreCase))return true;
        return false;
      }
    }
    internal sealed class EntryRec {
      public string Rel;
      public bool IsDir;
    }
    internal sealed class FileRec {
      public string Rel,Sha256;
      public long Size;
    }
  }
  // The per-game log of mods.* events, kept in the store under "modlog".
  internal static class ModLog {
    public const int Max=200;  // capped, so the file can't grow without end
    /// <summary>
    /// Keys look like mods.log.&lt;name&gt;, where the name is 1 to 40 lowercase letters or
    /// underscores.
    /// </summary>
    public const string TextKeyPattern=@"^mods\.log\.[a-z_]{1,40}$";
    // Under its own Gate, so two appends never drop each other's line.
    internal static readonly object Gate=new object();
    // Appends an entry through IStore; returns it, or null when it is not valid.
    public static Dictionary<string,object> Append(IStore store,string level,string game,string textKey,IDictionary<string,object> p) {
      Dictionary<string,object> e=Entry(level,game,textKey,p);
      // A valid entry is still answered with null when store is null, so callers cannot tell that
      // case from an invalid entry.
      if(e==null||store==null)return null;
      try {
        lock(Gate) {
          List<object> all=Read(store);
          all.Add(e);
          // Oldest entries go first: with 201 entries after the add, RemoveRange(0,1) drops the
          // first one and keeps the newest 200.
          if(all.Count>Max)all.RemoveRange(0,all.Count-Max);
          var doc=new Dictionary<string,object>(StringComparer.Ordinal);
          doc["v"]=1;doc["items"]=all;
          store.Write("modlog",NewJs().Serialize(doc));
        }
      }
      catch(Exception x) {
        Log.Warn("modlog: append failed: {0}",x.GetType().Name);  // a missing log line is fine, a crashed job is not
      }
      // The entry is returned even when the write failed, so the caller still gets what it asked
      // to log.
      return e;
    }
    // The log as read back, skipping (rather than failing on) a malformed entry.
    public static List<object> Read(IStore store) {
      var o=new List<object>();
      string text=store.Read("modlog");
      if(String.IsNullOrEmpty(text))return o;
      object root;
      try{root=NewJs().DeserializeObject(text);}
      catch(Exception){return o;}  // a corrupt log file reads as empty, not as an error
      // Both a bare array and an object with an items array are accepted as the log's top level.
      object[] items=root as object[];
      var d=root as Dictionary<string,object>;
      if(items==null&&d!=null&&d.TryGetValue("items",out var o1))items=o1 as object[];
      if(items==null)return o;
      foreach(object x in items) {
        // Only object entries are kept; numbers, strings or nulls in the array are skipped.
        if(x is Dictionary<string,object>)o.Add(x);
      }
      return o;
    }
    // The game's name as a text key: {key:"game.<id>.name"}.
    public static Dictionary<string,object> GameParam(string game) {
      var p=new Dictionary<string,object>(StringComparer.Ordinal);
      p["key"]="game."+game+".name";
      return p;
    }
    // time/level/game/textKey/params, or null when the level, text key or game is unknown.
    public static Dictionary<string,object> Entry(string level,string game,string textKey,IDictionary<string,object> p) {
      if(level!="info"&&level!="ok"&&level!="warn"&&level!="error")return null;
      if(textKey==null||!RpcArgs.FullMatch(TextKeyPattern,textKey))return null;
      // A null game is allowed for entries not tied to a game, but a non-null one must be known to
      // GameRules.
      if(game!=null&&GameRules.Get(game)==null)return null;
      var e=new Dictionary<string,object>(StringComparer.Ordinal);
      e["at"]=GameFs.NowMs();e["level"]=level;e["game"]=game;e["textKey"]=textKey;
      // Params are copied into a new ordinal dictionary, so later changes to the caller's map do
      // not alter the logged entry.
      e["params"]=p==null?null:new Dictionary<string,object>(p,StringComparer.Ordinal);
      return e;
    }
    private static JavaScriptSerializer NewJs() {
      // Keeps the default recursion limit but allows up to 8 MiB of text, ample for 200 entries.
      return new JavaScriptSerializer{MaxJsonLength=8*1024*1024};
    }
  }
}
