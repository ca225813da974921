/*
 * Follows a game's bootstrap log, turns matching lines into diagnostic events and queues each one
 * as a JSON file for later upload in small batches. Poll reads new bytes and passes complete lines
 * to ObserveLine, which picks a kind and calls Record. Record masks, rate-limits, stamps server
 * time and writes the file. FlushAsync sends queued files, deletes accepted ones and resets the
 * clock from each response. Bind must run before Poll has a log to read, and Account must run
 * before FlushAsync sends anything. The gate lock guards the rate-limit state, clock anchors and
 * queue writes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace WellaTia {

internal sealed class NativeDiagnostics {
    [DllImport("kernel32.dll")] private static extern ulong GetTickCount64();
    /// <summary>
    /// GetTickCount64 counts milliseconds since system start; checked makes a value above
    /// long.MaxValue throw instead of going negative.
    /// </summary>
    public static long Tick() { return checked((long)GetTickCount64()); }
    /// <summary>
    /// Group 1 is the tick written at the start of a log line; it becomes the event's time.
    /// </summary>
    private static readonly Regex Prefix = new Regex(@"^\[(\d+) tid=\d+\]\s*");
    /// <summary>
    /// Group 1 keeps the key and separator, and the value is replaced: password: "a b" becomes
    /// password: [redacted].
    /// </summary>
    private static readonly Regex Secret = new Regex(@"((?:authorization|\w*token\w*|netkey|password|credential|secret)\s*[""']?\s*[:=]\s*)(?:Bearer\s+)?(?:""[^""\r\n]*""|'[^'\r\n]*'|[^\s,;}]+)", RegexOptions.IgnoreCase);
    /// <summary>
    /// Only 32 lowercase hex digits plus .json count as queued entries, so .tmp and .rejected files
    /// are ignored.
    /// </summary>
    private static readonly Regex QueueName = new Regex(@"^[0-9a-f]{32}\.json$");
    private readonly string server, version, queue;
    private readonly Func<Dictionary<string,object>,Task<Dictionary<string,object>>> send;
    private readonly object gate = new object();
    private readonly SemaphoreSlim sending = new SemaphoreSlim(1,1);
    /// <summary>
    /// Maps kind|message to the tick it was last recorded, for the 10-second duplicate check.
    /// </summary>
    private readonly Dictionary<string,long> recent = new Dictionary<string,long>();
    /// <summary>
    /// Holds a partial UTF-8 sequence that is split across reads, so it is decoded on the next
    /// read.
    /// </summary>
    private readonly Decoder decoder = Encoding.UTF8.GetDecoder();
    private readonly string runId = Guid.NewGuid().ToString("N");
    private string owner = "", traceId, pending = "", logfile;
    /// <summary>
    /// anchorTick and anchorServer pair a local tick with a server time. offset is the byte
    /// position reached in the log.
    /// </summary>
    private long anchorTick, anchorServer, uncertainty, offset, windowStart, suppressed;
    private int windowCount;
    private CancellationTokenSource cancellation;
    private Task pump;
    public string TraceId { get { return traceId; } }

    public NativeDiagnostics(string server, string version, Func<Dictionary<string,object>,Task<Dictionary<string,object>>> send, string queueDirectory = null) {
        this.server=server; this.version=version; this.send=send; queue=queueDirectory ?? Path.Combine(Credentials.LocalAppData, "ApexExplorerLauncher", "diagnostics", "pending");
        windowStart=Tick();
    }
    /// <summary>
    /// Stores a 64-character lowercase hex SHA-256 of the account; while owner is empty, FlushAsync
    /// sends nothing.
    /// </summary>
    public void Account(string account) { using(var h=SHA256.Create()) owner=BitConverter.ToString(h.ComputeHash(Encoding.UTF8.GetBytes(account))).Replace("-","").ToLowerInvariant(); }

    public void Synchronize(Dictionary<string,object> response) {
        long? serverTime=Json.Long(response,"serverTimeMs"), received=Json.Long(response,"_receivedTick"), rtt=Json.Long(response,"_roundTripMs");
        if(!serverTime.HasValue||!received.HasValue||!rtt.HasValue||rtt<0||rtt>60000) return;
        // Treats the server time as taken halfway through the round trip: serverTimeMs 1000 and
        // rtt 40 give anchorServer 1020 and uncertainty 21.
        lock(gate) { anchorTick=received.Value; anchorServer=serverTime.Value+rtt.Value/2; uncertainty=rtt.Value/2+1; }
    }
    public void Bind(Dictionary<string,object> reservation, string root) {
        // Only a 32-digit lowercase hex id replaces the current one; anything else keeps the
        // previous traceId.
        string id=Json.Str(reservation,"traceId"); if(id!=null && Regex.IsMatch(id,"^[0-9a-f]{32}$")) traceId=id;
        // Resetting offset, pending and decoder starts reading the new log from its first byte.
        Synchronize(reservation); logfile=Path.Combine(root,"platform","logs","s30_bootstrap.log"); offset=0; pending=""; decoder.Reset();
        // anchorServer is still 0 here if no reply has synchronized the clock.
        try { string dir=Path.GetDirectoryName(logfile); Directory.CreateDirectory(dir); File.WriteAllText(Path.Combine(dir,"diagnostic-session.json"), Json.Write(new Dictionary<string,object>{["traceId"]=traceId,["gameVersion"]=version,["serverTimeMs"]=anchorServer}), new UTF8Encoding(false)); }
        catch(IOException) {} catch(UnauthorizedAccessException) {}
    }
    public static string Sanitize(string text) {
        text=Secret.Replace(text ?? "", "$1[redacted]");
        // Drops control characters except newline and tab.
        text=new string((text ?? "").Where(c=>!char.IsControl(c)||c=='\n'||c=='\t').ToArray());
        // 800 three-byte characters are 2400 bytes, so the loop below cuts them to 333 characters
        // (999 bytes).
        if(text.Length>800) text=text.Substring(0,800);
        while(Encoding.UTF8.GetByteCount(text)>1000) text=text.Substring(0,text.Length-1);
        // A cut can leave a lone high surrogate at the end, which is removed.
        if(text.Length>0 && char.IsHighSurrogate(text[text.Length-1])) text=text.Substring(0,text.Length-1);
        return text.TrimEnd();
    }
    public void Record(string kind,string severity,string message,long? atTick=null,bool force=false) {
        try {
            lock(gate){
                long now=Tick(); message=Sanitize(message);
                // The window is fixed, not sliding: the count resets once 60 s have passed since
                // windowStart.
                if(now-windowStart>=60000){windowStart=now;windowCount=0;}
                string key=kind+"|"+message; long last;
                // Drops the event if 100 events are already in this window or the same key was
                // seen within 10 s; force skips both checks. Each drop is counted.
                if(!force && (windowCount>=100 || recent.TryGetValue(key,out last)&&now-last<10000)){suppressed++; return;}
                // Past 512 keys, drops the key seen longest ago.
                recent[key]=now;windowCount++; if(recent.Count>512) recent.Remove(recent.OrderBy(p=>p.Value).First().Key);
                string id=Guid.NewGuid().ToString("N");
                // With anchorServer 1020, anchorTick 5000 and atTick 5300, serverTimeMs is 1320;
                // it is null if no sync ever happened.
                var evt=new Dictionary<string,object>{["eventId"]=id,["kind"]=kind,["severity"]=severity,["message"]=message,["serverTimeMs"]=anchorServer==0?null:(object)(anchorServer+(atTick??now)-anchorTick),["clockUncertaintyMs"]=uncertainty};
                var envelope=new Dictionary<string,object>{["server"]=server,["owner"]=owner,["runId"]=runId,["traceId"]=traceId,["gameVersion"]=version,["event"]=evt};
                Directory.CreateDirectory(queue);
                var old=new DirectoryInfo(queue).GetFiles("*.json").Where(f=>QueueName.IsMatch(f.Name)).OrderBy(f=>f.LastWriteTimeUtc).ToArray();
                // Files last written more than 30 days ago are deleted.
                DateTime cutoff=DateTime.UtcNow.AddDays(-30);
                foreach(var stale in old.Where(f=>f.LastWriteTimeUtc<cutoff)) stale.Delete();
                // Once 1000 or more queued files remain, new events are counted as dropped.
                if(old.Count(f=>f.LastWriteTimeUtc>=cutoff)>=1000){suppressed++;return;}
                // Writing a .tmp file and then renaming it means FlushAsync never reads a
                // half-written entry.
                string final=Path.Combine(queue,id+".json"); File.WriteAllText(final+".tmp",Json.Write(envelope),new UTF8Encoding(false)); File.Move(final+".tmp",final);
            }
        } catch(IOException){} catch(UnauthorizedAccessException){}
    }

    public void ObserveLine(string line) {
        // A parsed prefix is removed from the line, and its tick is used as the event time.
        Match m=Prefix.Match(line); long? atTick=null; long tick; if(m.Success && long.TryParse(m.Groups[1].Value,out tick)){atTick=tick;line=line.Substring(m.Length);}
        // The first matching test wins, so the order of the tests sets which kind a line gets.
        if(line.Contains("[script-error-text]")) Record("game.script_error","error",line,atTick);
        else if(line.Contains("[exception")) Record("game.exception","fatal",line,atTick);
        else if(line.Contains("[signon] result=1 state=")) Record("game.connection_state","info",line,atTick);
        else if(Regex.IsMatch(line,@"\b(fatal error|connection timed out|disconnected|connection failed)\b",RegexOptions.IgnoreCase)) Record("game.connection_error","error",line,atTick);
        else if(line.Contains("[attach]") && Regex.IsMatch(line,"failed|mismatch",RegexOptions.IgnoreCase)) Record("game.bootstrap_error","fatal",line,atTick);
    }
    public void Poll() {
        if(logfile==null||!File.Exists(logfile))return;
        try {
            using(var s=new FileStream(logfile,FileMode.Open,FileAccess.Read,FileShare.ReadWrite|FileShare.Delete)) {
                // A file shorter than offset was truncated or replaced, so reading starts again
                // from the beginning.
                if(s.Length<offset){offset=0;pending="";decoder.Reset();}
                // Reads at most 256 KiB per call; the rest is read on later polls.
                s.Position=offset; var bytes=new byte[(int)Math.Min(262144L,s.Length-offset)]; int n=s.Read(bytes,0,bytes.Length); offset+=n;
                // flush=false keeps trailing bytes of an incomplete character inside the decoder.
                var chars=new char[Encoding.UTF8.GetMaxCharCount(n)]; int c=decoder.GetChars(bytes,0,n,chars,0,false);
                // The text after the last newline is an unfinished line; it is kept for the next
                // poll, capped to its last 8192 characters.
                var lines=(pending+new string(chars,0,c)).Split('\n'); pending=lines[lines.Length-1]; if(pending.Length>8192) pending=pending.Substring(pending.Length-8192);
                foreach(string line in lines.Take(lines.Length-1)) ObserveLine(line.TrimEnd('\r'));
            }
        } catch(IOException){} catch(UnauthorizedAccessException){}
    }
    public async Task FlushAsync() {
        if(owner=="" || !Directory.Exists(queue)) return;
        // Only one flush runs at a time, whether started by the loop or by StopAsync.
        await sending.WaitAsync().ConfigureAwait(false);
        try {
            // Up to four rounds of up to four events each, so at most 16 events per call.
            for(int round=0;round<4;round++){
                var selected=new List<(string Path,Dictionary<string,object> Envelope)>();
                foreach(string path in Directory.GetFiles(queue,"*.json").OrderBy(File.GetLastWriteTimeUtc)) {
                    if(!QueueName.IsMatch(Path.GetFileName(path)))continue;
                    Dictionary<string,object> obj; try{obj=Json.Object(File.ReadAllText(path));}catch{continue;}
                    // Skips entries for another server or owner; entries with an empty owner go
                    // with any owner.
                    if(Json.Str(obj,"server")!=server||(Json.Str(obj,"owner")!=""&&Json.Str(obj,"owner")!=owner))continue;
                    // Every event in a batch shares the runId and traceId of the first selected
                    // entry.
                    if(selected.Count>0 && (Json.Str(obj,"runId")!=Json.Str(selected[0].Envelope,"runId")||Json.Str(obj,"traceId")!=Json.Str(selected[0].Envelope,"traceId")))continue;
                    selected.Add((path,obj)); if(selected.Count==4)break;
                }
                if(selected.Count==0)return;
                var first=selected[0].Envelope; var body=new Dictionary<string,object>{["runId"]=Json.Str(first,"runId"),["traceId"]=Json.Str(first,"traceId"),["gameVersion"]=Json.Str(first,"gameVersion"),["events"]=selected.Select(x=>Json.Obj(x.Envelope,"event")).ToArray()};
                // Removes events from the end until the body is 7000 bytes or less, always keeping
                // at least one.
                while(selected.Count>1 && Encoding.UTF8.GetByteCount(Json.Write(body))>7000){selected.RemoveAt(selected.Count-1);body["events"]=selected.Select(x=>Json.Obj(x.Envelope,"event")).ToArray();}
                Dictionary<string,object> response;
                // These codes rename the batch to .rejected so it leaves the queue, then the next
                // round runs. Any other exception ends the flush.
                try{response=await send(body).ConfigureAwait(false);}catch(LauncherException e) when(e.Code=="invalid_diagnostics"||e.Code=="forbidden"||e.Code=="not_found"){ foreach(var x in selected)File.Move(x.Path,x.Path+".rejected"); continue; }
                Synchronize(response);
                // Takes the server's trace id only for this run, and only when none is held yet.
                if(traceId==null && Json.Str(first,"runId")==runId && Regex.IsMatch(Json.Str(response,"traceId")??"","^[0-9a-f]{32}$")) traceId=Json.Str(response,"traceId");
                var accepted=new HashSet<string>((Json.Arr(response,"accepted")??new object[0]).OfType<string>());
                foreach(var x in selected) if(accepted.Contains(Json.Str(Json.Obj(x.Envelope,"event"),"eventId"))) File.Delete(x.Path);
                // If nothing was accepted, the flush stops instead of sending the same batch
                // again.
                if(accepted.Count==0) return;
            }
        } catch(Exception) { return; } finally { sending.Release(); }
    }
    public void Start() {
        cancellation=new CancellationTokenSource();
        // Polls every second and flushes when count is 0, 5, 10 and so on; cancelling ends the
        // delay and the loop.
        pump=Task.Run(async()=>{int count=0;try{while(!cancellation.IsCancellationRequested){Poll();if(count++%5==0)await FlushAsync().ConfigureAwait(false);await Task.Delay(1000,cancellation.Token).ConfigureAwait(false);}}catch(OperationCanceledException){}});
    }
    public async Task StopAsync() {
        if(cancellation!=null)cancellation.Cancel();
        if(pump!=null)await pump.ConfigureAwait(false);
        // After the loop stops, reads the log once more, then records a forced summary of how many
        // events were dropped.
        Poll(); if(suppressed>0)Record("diagnostics.suppressed","warning","Repeated/excess diagnostic events suppressed: "+suppressed,force:true);
        await FlushAsync().ConfigureAwait(false);
    }
}
}
