/*
 * Checks a modpack folder against a manifest from the server and brings it up to date.
 * FetchManifest reads the JSON over HTTPS. Parse rejects unsafe paths and bad hashes and makes
 * each file URL absolute. Inspect compares every listed file with the folder and with staged
 * downloads to build a Plan. Apply downloads into a hidden work folder, verifies each file, then
 * moves files into place under a journal that Recover rolls back if it is left pending. The work
 * folder also holds the lock file and state.json, and Lock gives a single holder exclusive use of
 * it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace WorldZero
{
    /// <summary>
    /// Public fields so JavaScriptSerializer writes and reads them directly; a new instance carries
    /// the default endpoint.
    /// </summary>
    public class Preferences{public string folder;public string endpoint="https://updates.modpack.example/manifest.json";}
    /// <summary>
    /// path is relative with '/' separators, size and sha256 are what Matches checks, and Parse
    /// rewrites url to an absolute HTTPS address.
    /// </summary>
    public class PackFile{public string path;public long size;public string sha256;public string url;}
    /// <summary>
    /// Also the shape of state.json, which Apply writes with only a version.
    /// </summary>
    public class Manifest{public string version;public string changelog_url;public List<PackFile> files;}
    /// <summary>
    /// Current only when Inspect finds nothing to do.
    /// </summary>
    public enum InstallState{Current,Outdated}
    /// <summary>
    /// Each action is a listed file to install, an extra JAR to remove (no sha256), or, when only
    /// the version differs, an empty entry that records it.
    /// </summary>
    public class Plan{public Manifest manifest;public List<PackFile> actions=new List<PackFile>();public int downloads,removals;public long downloadSize,reused;public InstallState state;}

    public static class Core
    {
        /// <summary>
        /// MaxJsonLength is raised so a large manifest does not exceed the serializer's default
        /// length limit.
        /// </summary>
        public static readonly JavaScriptSerializer Json=new JavaScriptSerializer{MaxJsonLength=int.MaxValue};
        /// <summary>
        /// Hidden folder inside the pack root; Parse refuses any manifest path that would land in
        /// it.
        /// </summary>
        private const string Work=".worldzero-updater";

        /// <summary>
        /// Writes a sibling .tmp file and then replaces or moves it over the target, so a reader
        /// sees either the old content or the whole new text and no .tmp file is left behind.
        /// </summary>
        public static void AtomicText(string path,string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));string temp=path+".tmp";File.WriteAllText(temp,text);
            if(File.Exists(path))File.Replace(temp,path,null);else File.Move(temp,path);
        }
        public static Uri Https(string url)
        {
            Uri u;if(string.IsNullOrWhiteSpace(url)||!Uri.TryCreate(url,UriKind.Absolute,out u)||u.Scheme!=Uri.UriSchemeHttps)throw new Exception("Нужен полный адрес, начинающийся с https://");
            return u;
        }
        /// <summary>
        /// Checks path and every folder above it up to and including root.
        /// </summary>
        public static void NoLinks(string root,string path)
        {
            // Trailing separators are trimmed so the length check below works whether root ends in
            // a separator or not.
            string top=Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar);
            // Walks up by GetDirectoryName while the path is at least as long as root. For root
            // /games/wz and path /games/wz/mods/a.jar it checks a.jar, mods and wz, then stops at
            // /games. Entries that do not exist are skipped.
            for(string p=Path.GetFullPath(path);p!=null&&p.Length>=top.Length;p=Path.GetDirectoryName(p))
                if((File.Exists(p)||Directory.Exists(p))&&(File.GetAttributes(p)&FileAttributes.ReparsePoint)!=0)throw new Exception("Символические ссылки в папке сборки не поддерживаются: "+p);
        }
        /// <summary>
        /// The returned FileStream holds the lock with FileShare.None until it is disposed; while
        /// it is open, a second Lock on the same folder gets an IOException and reports the folder
        /// as busy.
        /// </summary>
        public static IDisposable Lock(string root)
        {
            string dir=Path.Combine(root,Work);Directory.CreateDirectory(dir);
            try{return new FileStream(Path.Combine(dir,"lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);}
            catch(IOException){throw new Exception("Папка сборки уже занята другой проверкой или обновлением");}
        }
        /// <summary>
        /// Without a state file it returns the dash placeholder, which Inspect compares with the
        /// manifest version.
        /// </summary>
        public static Manifest ReadState(string folder)
        {
            string p=Path.Combine(folder,Work,"state.json");
            return File.Exists(p)?Json.Deserialize<Manifest>(File.ReadAllText(p)):new Manifest{version="—"};
        }
        /// <summary>
        /// Divides by 1024 until the value is under 1024 or the largest unit is reached: 512 gives
        /// "512 Б" and 1536 gives 1.5 КБ.
        /// </summary>
        public static string Human(long bytes)
        {
            string[] units={"Б","КБ","МБ","ГБ"};double v=bytes;int i=0;
            while(v>=1024&&i<units.Length-1){v/=1024;i++;}
            return v.ToString(i==0?"0":"0.#")+" "+units[i];
        }

        /// <summary>
        /// Buffers the whole body in memory and decodes it as UTF-8; progress is ignored.
        /// </summary>
        public static string FetchManifest(string endpoint,CancellationToken token){var body=new MemoryStream();Get(endpoint,body,delegate{},token);return Encoding.UTF8.GetString(body.ToArray());}
        /// <summary>
        /// FileMode.Create truncates whatever an earlier attempt left at dest.
        /// </summary>
        public static void Download(PackFile file,string dest,Action<long> progress,CancellationToken token){using(var f=new FileStream(dest,FileMode.Create))Get(file.url,f,progress,token);}
        /// <summary>
        /// A cancel aborts the request, which also ends a blocked read; the error that follows is
        /// reported as OperationCanceledException.
        /// </summary>
        private static void Get(string url,Stream dest,Action<long> progress,CancellationToken token)
        {
            // Https throws on a non-HTTPS or relative address before any request is made.
            var request=(HttpWebRequest)WebRequest.Create(Https(url));
            try
            {
                // Registering before GetResponse means a cancel during connect also aborts the
                // request; disposing the registration unhooks it once the body has been read.
                using(token.Register(request.Abort))using(var response=request.GetResponse())using(var body=response.GetResponseStream())
                {
                    var buffer=new byte[81920];int n;
                    // progress gets each chunk's byte count, not a running total.
                    while((n=body.Read(buffer,0,buffer.Length))>0){token.ThrowIfCancellationRequested();dest.Write(buffer,0,n);progress(n);}
                }
            }
            catch when(token.IsCancellationRequested){throw new OperationCanceledException(token);}
        }

        public static Manifest Parse(string json,string endpoint)
        {
            var m=Json.Deserialize<Manifest>(json);
            // A manifest with an empty file list is refused as well as one with no list.
            if(m==null||string.IsNullOrWhiteSpace(m.version)||m.files==null||m.files.Count==0)throw new Exception("Манифест сервера без версии или без списка файлов");
            // The endpoint is the base for relative file URLs.
            Uri source=Https(endpoint);
            foreach(var f in m.files)
            {
                // An empty first part means an empty or rooted path; ':' a drive.
                string[] parts=(f.path??"").Split('/','\\');
                // "/etc/a.jar" has an empty first part, "C:/a.jar" a colon, and "mods/../../a.jar"
                // a ".." part. "./.worldzero-updater/x" matches Work once leading "." parts are
                // skipped, compared without case. A null path gives an empty first part and fails
                // before Contains is reached.
                if(parts[0].Length==0||f.path.Contains(":")||parts.Contains("..")||string.Equals(parts.SkipWhile(s=>s==".").FirstOrDefault(),Work,StringComparison.OrdinalIgnoreCase))throw new Exception("Недопустимый путь в манифесте: "+f.path);
                // \z rather than $ so a trailing newline after the 64 hex digits is not accepted.
                if(f.sha256==null||!Regex.IsMatch(f.sha256,"^[0-9a-fA-F]{64}\\z"))throw new Exception("Неверная контрольная сумма SHA-256 в манифесте: "+f.path);
                f.url=Https(new Uri(source,f.url).AbsoluteUri).AbsoluteUri;
            }
            return m;
        }
        public static Plan Inspect(string root,Manifest manifest,Action<string> log,CancellationToken token)
        {
            var plan=new Plan{manifest=manifest};
            log("Проверяю файлы сборки: "+manifest.files.Count+"…");
            foreach(var f in manifest.files)
            {
                token.ThrowIfCancellationRequested();
                // Links are checked before the file is read for hashing.
                string local=Local(root,f.path);NoLinks(root,local);
                // A file already correct in place is counted as reused and needs no action.
                if(Matches(local,f)){plan.reused+=f.size;continue;}
                plan.actions.Add(f);
                // A verified staged copy still needs an action to move it in, but no download.
                if(Matches(Staged(root,f),f))plan.reused+=f.size;else{plan.downloads++;plan.downloadSize+=f.size;}
            }
            string mods=Path.Combine(root,"mods");
            // Only *.jar files directly in mods are considered; other files and subfolders are
            // left alone.
            if(Directory.Exists(mods))foreach(string jar in Directory.GetFiles(mods,"*.jar"))
            {
                string rel="mods/"+Path.GetFileName(jar);
                // Compared without case, so a listed "mods/A.jar" keeps a local "mods/a.jar".
                if(manifest.files.Any(f=>string.Equals(f.path,rel,StringComparison.OrdinalIgnoreCase)))continue;
                // A removal entry has no sha256, which is how Apply tells it apart from an
                // install.
                NoLinks(root,jar);plan.actions.Add(new PackFile{path=rel});plan.removals++;
            }
            // An empty entry records a version-only change; Apply filters it out of installs and
            // moves, then writes the new version to state.json.
            if(plan.actions.Count==0&&ReadState(root).version!=manifest.version)plan.actions.Add(new PackFile());
            plan.state=plan.actions.Count==0?InstallState.Current:InstallState.Outdated;
            log("Скачать файлов: "+plan.downloads+" ("+Human(plan.downloadSize)+"), уже готово: "+Human(plan.reused)+", лишних JAR: "+plan.removals);
            return plan;
        }
        /// <summary>
        /// Downloads into the work folder and checks every file before the pack is touched; from
        /// «Применяю» on it ignores the token and switches the files under a transaction journal
        /// that Recover rolls back if the program dies before it is marked complete.
        /// </summary>
        public static string Apply(string root,Plan plan,bool extras,Action<string> log,Action<long,long> progress,CancellationToken token,Action<PackFile,string,Action<long>,CancellationToken> download)
        {
            // Only entries with a hash are downloaded and installed.
            var installs=plan.actions.Where(a=>a.sha256!=null).ToList();
            // When extras is false, extra JARs stay where they are; the version marker has a null
            // path and is dropped either way.
            var moves=installs.Concat(extras?plan.actions.Where(a=>a.sha256==null&&a.path!=null):new PackFile[0]).ToList();
            // Every target is checked for links before anything is downloaded.
            foreach(var f in moves)NoLinks(root,Local(root,f.path));
            // total counts only bytes still to download, so files that are already staged add
            // nothing to the bar.
            long done=0,total=plan.downloadSize;
            foreach(var f in installs)
            {
                token.ThrowIfCancellationRequested();
                // A staged file that already matches, such as one left by a cancelled run, is not
                // fetched again.
                string staged=Staged(root,f);if(Matches(staged,f))continue;
                log("Скачиваю "+f.path+" ("+Human(f.size)+")…");Directory.CreateDirectory(Path.GetDirectoryName(staged));
                // done is clamped so the bar never passes total even if more bytes arrive than
                // planned.
                download(f,staged,delegate(long n){done+=n;progress(Math.Min(done,total),total);},token);
                // A mismatch throws before any journal exists, so the pack is untouched; the next
                // run sees the bad staged file fail Matches and downloads it again.
                if(!Matches(staged,f))throw new Exception("Файл "+f.path+" скачан с ошибкой: размер или SHA-256 не совпадают");
            }
            // This is the last point where a cancel is honoured. Reporting total/total also
            // completes the bar when nothing had to be downloaded and total is 0.
            token.ThrowIfCancellationRequested();progress(total,total);
            log("Применяю обновление до версии "+plan.manifest.version+"…");
            // Each run gets its own backup folder, named by local time down to milliseconds.
            string tx=Path.Combine(root,Work,"transactions",DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss-fff")),journal=Path.Combine(tx,".transaction");
            // '~' marks a file that is moved to the backup first, '+' one that did not exist.
            string steps=string.Concat(moves.Select(f=>"\n"+(File.Exists(Local(root,f.path))?"~ ":"+ ")+f.path));
            // The journal is written as pending with every step before the first file moves, so a
            // crash during the moves leaves something Recover can undo.
            AtomicText(journal,"pending"+steps);
            foreach(var f in moves)
            {
                // saved mirrors the file's relative path inside the transaction folder.
                string local=Local(root,f.path),saved=Local(tx,f.path);
                if(File.Exists(local)){Directory.CreateDirectory(Path.GetDirectoryName(saved));File.Move(local,saved);}
                // Removals have no hash, so they are only moved to the backup.
                if(f.sha256!=null){Directory.CreateDirectory(Path.GetDirectoryName(local));File.Move(Staged(root,f),local);}
            }
            // Marking complete before writing state.json means a crash in between leaves correct
            // files with an old recorded version; the next Inspect then plans only a version-only
            // change.
            AtomicText(journal,"complete"+steps);
            AtomicText(Path.Combine(root,Work,"state.json"),Json.Serialize(new{version=plan.manifest.version}));
            log("Установлена версия "+plan.manifest.version+". Заменённые файлы сохранены в "+tx);
            return tx;
        }
        /// <summary>
        /// Only journals whose first line is "pending" are undone; "complete" and "rolled back"
        /// ones are skipped.
        /// </summary>
        public static void Recover(string root,Action<string> log)
        {
            string dir=Path.Combine(root,Work,"transactions");if(!Directory.Exists(dir))return;
            foreach(string tx in Directory.GetDirectories(dir))
            {
                string journal=Path.Combine(tx,".transaction");if(!File.Exists(journal))continue;
                string[] lines=File.ReadAllLines(journal);if(lines[0]!="pending")continue;
                log("Откатываю прерванное обновление "+Path.GetFileName(tx)+"…");
                foreach(string line in lines.Skip(1))
                {
                    // Substring(2) drops the "~ " or "+ " marker to get the relative path.
                    string local=Local(root,line.Substring(2)),saved=Local(tx,line.Substring(2));
                    // A '+' file did not exist before the update, so whatever is there now is
                    // deleted, whether or not the move reached it.
                    if(line[0]=='+'){if(File.Exists(local))File.Delete(local);}
                    else if(File.Exists(saved)){if(File.Exists(local))File.Delete(local);File.Move(saved,local);}
                }
                // The first line is rewritten so a later Recover skips this transaction; the step
                // lines are kept.
                lines[0]="rolled back";AtomicText(journal,string.Join("\n",lines));
                log("Прерванное обновление откатано, прежние файлы на месте.");
            }
        }

        /// <summary>
        /// Turns manifest '/' separators into the platform separator under root.
        /// </summary>
        private static string Local(string root,string path){return Path.Combine(root,path.Replace('/',Path.DirectorySeparatorChar));}
        /// <summary>
        /// Staged files mirror the pack layout under the work folder's downloads directory.
        /// </summary>
        private static string Staged(string root,PackFile f){return Local(Path.Combine(root,Work,"downloads"),f.path);}
        private static bool Matches(string path,PackFile f)
        {
            // The size check comes first, so a file of the wrong length is rejected without being
            // hashed.
            if(!File.Exists(path)||new FileInfo(path).Length!=f.size)return false;
            // BitConverter gives uppercase hex with dashes; the dashes are removed and the result
            // is compared with the manifest hash without case.
            using(var s=File.OpenRead(path))using(var sha=SHA256.Create())return string.Equals(BitConverter.ToString(sha.ComputeHash(s)).Replace("-",""),f.sha256,StringComparison.OrdinalIgnoreCase);
        }
    }
}
