/*
 * Installs, verifies, repairs, switches and launches signed releases inside one marked install
 * folder, and can also install a required or standalone engine into its own folder and replace the
 * launcher executable itself. Release data comes from an HTTPS feed. A signed channel head names a
 * manifest by its SHA-256 digest, and Validate checks that manifest before anything is written.
 * Update plans the target release and then runs InstallRelease. InstallRelease reuses files and
 * chunks from the current release, fetches what is missing into cache/ as packs or single chunks,
 * rebuilds files in staging/, renames the folder into releases/ and records the new state in
 * current.json. Writing methods call Acquire first, which holds .update.lock open for the life of
 * the instance. The verification cache is static, so every instance in the process shares it.
 */
using System;
using System.Collections.Generic;

using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Cache;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Microsoft.Win32.SafeHandles;

namespace BRIROREL.Distribution {
    /// <summary>
    /// Instances are not reentrant across threads except through the parallel download and unpack
    /// loops, which coordinate through progressGate, downloadLaneGate, retryGate and tokenGate.
    /// Dispose must be called to release the install lock taken by Acquire.
    /// </summary>
    public sealed class Updater : IDisposable {
        /// <summary>
        /// Acquire writes this exact ASCII text, trailing newline included, into .brirorel-install,
        /// and later accepts a folder only when the file has exactly this length and content.
        /// </summary>
        public const string Marker = "BRIROREL_INSTALL_V1\n";
        /// <summary>
        /// Caps every signed JSON document: the serializer's MaxJsonLength, ReadSmall's file size
        /// check and Fetch's default body limit all use it.
        /// </summary>
        const int MaxDocument = 32 * 1024 * 1024;
        /// <summary>
        /// Upper bound on a chunk's decompressed size. Validate lets a chunk's compressed
        /// downloadBytes exceed it by 131072 bytes, so content that gzip cannot shrink still fits.
        /// </summary>
        const int MaxChunk = 4 * 1024 * 1024;
        /// <summary>
        /// Sets the parallelism of pack and chunk downloads, the number of progress lanes and the
        /// minimum ServicePoint connection limit that Request applies.
        /// </summary>
        const int DownloadWorkers = 4;
        /// <summary>
        /// Maximum number of memos kept in the static verification cache. GoodFile evicts the
        /// oldest insertions first once this is exceeded.
        /// </summary>
        const int VerificationCacheLimit = 8192;
        const int MaxModPackage = 128 * 1024 * 1024;

        /// <summary>
        /// Set only on the nested engine Updater that EnsureEngine creates. Update then rejects any
        /// planned release whose identity or digest differs from this requirement.
        /// </summary>
        EngineRequirement RequiredEngine;

        readonly Config config;
        readonly string root;
        readonly CancellationToken cancel;
        readonly Action<string, int> progress;
        readonly Action<long, double> downloadSpeed;
        /// <summary>
        /// stepIndex, stepCount and stepRelease let Tick describe a multi-step update. With
        /// stepCount 0, Tick passes text and percent through unchanged.
        /// </summary>
        int stepIndex;
        int stepCount;
        string stepRelease;
        /// <summary>
        /// Held open with FileShare.None from Acquire until Dispose, so a second launcher opening
        /// the same folder fails in Acquire.
        /// </summary>
        FileStream installLock;
        // When set, install exactly this release; when empty, install the latest.
        public string TargetRelease;
        /// <summary>
        /// When true, GoodFile ignores the verification cache, ReuseInstalledDependencyFile refuses
        /// its length-only shortcut, and InstallRelease rebuilds staging even when the installed
        /// release already verifies.
        /// </summary>
        public bool ForceVerification;
        public long VerificationHashBytes;
        public long VerificationCacheHits;
        /// <summary>
        /// Filled by Plan with the signed release history. CheckUpdates reads it after calling
        /// Plan, so it is null until a plan has run.
        /// </summary>
        ReleaseRef[] offeredVersions;
        /// <summary>
        /// Total compressed bytes of the chunks InstallRelease found missing. Downloaded uses it as
        /// the denominator of the download percentage.
        /// </summary>
        long transferBytes;
        /// <summary>
        /// Called under tokenGate for each chunks/ or packs/ request, so the callback never runs on
        /// two download workers at once.
        /// </summary>
        public Func<string> GameAccessToken;
        /// <summary>
        /// Lets ReuseInstalledDependencyFile accept an unchanged file from the current release by
        /// length alone, without hashing it.
        /// </summary>
        public bool ModDependencyUpdate;
        /// <summary>
        /// These three counters drive the "verify" progress channel and are written without locks,
        /// so only one sequential verification loop may use them at a time.
        /// </summary>
        long verifyTotal;
        long verifyDone;
        int verifyPercent;
        readonly object progressGate = new object();
        readonly object tokenGate = new object();
        /// <summary>
        /// The size and nesting caps apply to every document this instance decodes, including
        /// signature envelopes and their payloads.
        /// </summary>
        readonly JavaScriptSerializer json = new JavaScriptSerializer {
            MaxJsonLength = MaxDocument, RecursionLimit = 64 };
        public Result Metrics = new Result();
        /// <summary>
        /// Both callbacks default to empty delegates, so the code calls them without null checks. A
        /// caller may replace them before starting work.
        /// </summary>
        public Action<string, int> TransferProgress = delegate { };
        public Action<int, long, long, string> DownloadWorkerProgress = delegate { };
        /// <summary>
        /// downloadLanes marks which lane indices are busy, and downloadLaneSlots counts free
        /// lanes. Waiting on the semaphore before scanning the array under the gate is what
        /// guarantees a free index exists.
        /// </summary>
        readonly object downloadLaneGate = new object();
        readonly bool[] downloadLanes = new bool[DownloadWorkers];
        readonly SemaphoreSlim downloadLaneSlots = new SemaphoreSlim(DownloadWorkers, DownloadWorkers);
        /// <summary>
        /// One in-flight download's row in DownloadWorkerProgress. Disposing it reports a final
        /// status and frees its slot, so every lane must be disposed exactly once.
        /// </summary>
        sealed class DownloadLane : IDisposable {
            readonly Updater owner;
            readonly int slot;
            long received;
            long total;
            long lastReport;
            bool complete;
            bool disposed;

            public DownloadLane(Updater owner, int slot, long received, long total) {
                this.owner = owner;
                this.slot = slot;
                this.received = received;
                this.total = total;
            }
            /// <summary>
            /// Throttles reports to one every tenth of a second unless force is set or this is the
            /// first report. For example, with a Stopwatch frequency of 10,000,000 ticks a report
            /// fires only when at least 1,000,000 ticks have passed since the last one.
            /// </summary>
            public void Report(long bytes, long expected, bool force = false) {
                received = bytes;
                total = expected;
                long now = Stopwatch.GetTimestamp();
                if (force || lastReport == 0 || now - lastReport >= Stopwatch.Frequency / 10) {
                    lastReport = now;
                    lock (owner.downloadLaneGate) owner.DownloadWorkerProgress(slot, received, total, "Downloading");
                }
            }
            public void Complete() { complete = true; }
            /// <summary>
            /// Reports "Complete" when Complete was called, "Paused" when cancellation was
            /// requested, and "Failed" otherwise. The inner finally clears the lane flag even if
            /// the callback throws, and the outer finally still returns the semaphore slot.
            /// </summary>
            public void Dispose() {
                if (disposed) return;
                disposed = true;
                try {
                    lock (owner.downloadLaneGate) {
                        try {
                            owner.DownloadWorkerProgress(slot, received, total,
                                complete ? "Complete" : owner.cancel.IsCancellationRequested ? "Paused" : "Failed");
                        } finally { owner.downloadLanes[slot] = false; }
                    }
                } finally { owner.downloadLaneSlots.Release(); }
            }
        }
        readonly Stopwatch downloadClock = new Stopwatch();
        /// <summary>
        /// Starting at -500 makes the first Downloaded call report speed at once, because 0 -
        /// (-500) already reaches the 500 ms interval.
        /// </summary>
        long lastSpeedUpdate = -500;
        readonly object retryGate = new object();
        /// <summary>
        /// Shared backoff deadline. Any worker that sees a rate limit pushes it later, and
        /// OpenResponse makes every worker wait until it passes.
        /// </summary>
        DateTime downloadRetryAt;
        static readonly object verificationCacheGate = new object();
        /// <summary>
        /// Static, so every Updater in the process, including nested engine instances, shares one
        /// cache. Keys are the full path, a '|', then the expected hash, compared ignoring case.
        /// </summary>
        static readonly Dictionary<string, VerificationMemo> verificationCache = new Dictionary<string, VerificationMemo>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Records insertion order for eviction. It can hold memos that the dictionary has since
        /// replaced, which is why eviction checks reference identity before removing a key.
        /// </summary>
        static readonly Queue<VerificationMemo> verificationOrder = new Queue<VerificationMemo>();
        sealed class VerificationMemo {
            public string key;
            public FileStamp stamp;
            public long expires;
        }
        /// <summary>
        /// Identifies one on-disk version of a file by its length, creation, write and change
        /// times, volume serial and file index. Same requires all seven to match.
        /// </summary>
        struct FileStamp {
            public long length, creation, write, change;
            public uint volume, high, low;
            public bool Same(FileStamp other) {
                return length == other.length && creation == other.creation &&
                    write == other.write && change == other.change &&
                    volume == other.volume && high == other.high && low == other.low;
            }
        }
        /// <summary>
        /// Sequential layout mirroring the Win32 FILE_BASIC_INFO record: four 64-bit times followed
        /// by the attribute flags.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct BasicFileInformation {
            public long creation, access, write, change; public uint attributes; }
        /// <summary>
        /// Sequential layout mirroring BY_HANDLE_FILE_INFORMATION, whose file index is split into
        /// high and low halves.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct HandleFileInformation {
            public uint attributes, creationLow, creationHigh, accessLow, accessHigh, writeLow, writeHigh,
                volume, sizeHigh, sizeLow, links, indexHigh, indexLow; }
        [DllImport("kernel32.dll", SetLastError=true, CharSet=CharSet.Unicode)]
        static extern bool MoveFileEx(string existing, string destination, uint flags);
        /// <summary>
        /// Argument order is the new link path first and the existing file second. InstallRelease
        /// uses it to share immutable assets between releases.
        /// </summary>
        [DllImport("kernel32.dll",SetLastError=true,CharSet=CharSet.Unicode)]
        static extern bool CreateHardLink(string destination,string existing,IntPtr reserved);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool GetFileInformationByHandleEx(SafeFileHandle file, int kind, out BasicFileInformation info, uint size);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool GetFileInformationByHandle(SafeFileHandle file, out HandleFileInformation info);

        // Verify the game's own module, selected by its verified descriptor.
        // A tampered descriptor fails here.
        void VerifyGameModule(Manifest manifest, string runtime) {
            // The descriptor is looked up by its exact path. Validate already rejects duplicate
            // paths even when they differ only by case, so SingleOrDefault cannot see two matches.
            Entry descriptorEntry = manifest.files
                .SingleOrDefault(f => f.path == "game.json");
            if (descriptorEntry == null) {
                // A missing descriptor is tolerated only when the manifest has no engine
                // requirement or requires an engine sequence below 2. With a requirement of
                // sequence 3, for example, it fails.
                Need(manifest.requiresEngine == null || manifest.requiresEngine.sequence < 2,
                    "Game module descriptor is missing. Repair the game.");
                return;
            }
            string descriptorPath = Path.Combine(runtime, "game.json");
            Need(GoodFile(descriptorPath, descriptorEntry), "Game module descriptor is damaged. Repair the game.");
            // The descriptor is parsed only after GoodFile has matched its size and SHA-256 with
            // the signed entry, so the module name comes from verified bytes.
            var document = json.DeserializeObject(Encoding.UTF8.GetString(ReadSmall(descriptorPath))) as Dictionary<string, object>;
            object moduleName = null;
            Need(document != null && document.TryGetValue("module", out moduleName) && moduleName is string,
                "Invalid game module descriptor.");
            var module = (string)moduleName;
            // Accepts a single file name with no folders: an alphanumeric first character, up to
            // 79 more letters, digits, underscores or hyphens, then ".dll".
            Need(Regex.IsMatch(module, @"\A[a-zA-Z0-9][a-zA-Z0-9_-]{0,79}\.dll\z", RegexOptions.IgnoreCase),
                "Invalid game module filename.");
            Entry moduleEntry = manifest.files.SingleOrDefault(f => f.path == module);
            Need(moduleEntry != null && GoodFile(Path.Combine(runtime, module), moduleEntry),
                "Game code is damaged. Repair the game before playing.");
        }
        static void ValidateEngineRequirement(EngineRequirement requirement) {
            if (requirement == null) return;
            // An accepted requirement names the engine product, has a positive sequence, ABI 1, a
            // lowercase release name of 1 to 80 characters and a 64-character lowercase hex
            // manifest digest.
            Need(requirement.product == "modmachine-engine" && requirement.sequence > 0 &&
                requirement.abi == 1 && Regex.IsMatch(requirement.release ?? "", @"\A[a-z0-9][a-z0-9-]{0,79}\z") &&
                HashName(requirement.manifestSha256), "Unsupported Mod Machine Engine requirement. Update Mod Machine.");
        }
        /// <summary>
        /// Returns the runtime folder of the required engine release, or null when nothing is
        /// required. It works through a nested Updater rooted at engines/v{sequence}, first trying
        /// the installed engine and otherwise running that Updater's full Update.
        /// </summary>
        string EnsureEngine(EngineRequirement requirement, bool standalone = false) {
            if (requirement == null) return null;
            ValidateEngineRequirement(requirement);
            // The standalone flag lets the engine catalog install an engine for itself. Without
            // it, an engine product requiring an engine is refused.
            Need(standalone || config.product != "modmachine-engine", "Engine dependencies cannot recurse.");
            Need(!String.IsNullOrEmpty(config.engineFeedBaseUrl), "This game requires Mod Machine Engine. Update Mod Machine to connect its engine feed.");
            string engineRoot = EngineInstallDirectory(config);
            string engineHome = Path.Combine(engineRoot, "v" + requirement.sequence);
            // The engine feed has its own base URL but must be signed by the same public key as
            // this product's feed.
            var engineConfig = new Config {
                product = "modmachine-engine", channel = "engine-stable",
                feedBaseUrl = config.engineFeedBaseUrl,
                publicKeyModulus = config.publicKeyModulus,
                publicKeyExponent = config.publicKeyExponent
            };
            // The nested Updater holds the engine folder's own install lock until this using block
            // ends.
            using (var engine = new Updater(engineConfig, engineHome, cancel,
                       (s, p) => Tick("Mod Machine Engine: " + s, p))) {
                // Creates and marks the engine folder on first use. Acquire is idempotent, so
                // later calls on the same instance return at once.
                engine.Acquire(true);
                // Copied before VerifyFiles runs, so a forced repair of the game also rehashes
                // every engine file instead of trusting cached verifications.
                engine.ForceVerification = ForceVerification;
                var installedEngine = engine.State();
                // Fast path. When the installed digest is already the required one, a full
                // identity and file check returns without any network access.
                if (installedEngine.current == requirement.manifestSha256) {
                    try {
                        var installedManifest = engine.Local(installedEngine.current);
                        CheckEngineIdentity(installedManifest, requirement);
                        engine.VerifyFiles(installedManifest, installedEngine.current);
                        return engine.At("releases/" + installedEngine.current);
                    } catch (IOException) {
                        // Delegate recovery to the exact same verified update acquisition.
                    }
                }
                // Pins the nested plan to the required release and gives the nested Update the
                // requirement, so it refuses any other manifest. Download progress goes to this
                // instance's callbacks.
                engine.TargetRelease = requirement.release;
                engine.RequiredEngine = requirement;
                engine.DownloadWorkerProgress = DownloadWorkerProgress;
                engine.TransferProgress = TransferProgress;
                engine.Update();
                installedEngine = engine.State();
                // The nested Update installs whatever release its plan picks, so the digest is
                // checked again after it finishes.
                Need(installedEngine.current == requirement.manifestSha256, "Required engine digest was not installed.");
                return engine.At("releases/" + installedEngine.current);
            }
        }
        /// <summary>
        /// Falls back to a folder under the user's local application data. A configured root is
        /// made absolute with Path.GetFullPath.
        /// </summary>
        public static string EngineInstallDirectory(Config value) {
            return String.IsNullOrEmpty(value.engineInstallRoot)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ModMachine", "engines")
                : Path.GetFullPath(value.engineInstallRoot);
        }
        /// <summary>
        /// Reads the selection that InstallStandaloneEngine records. Returns null when no engine
        /// has been selected, and throws when the file exists but fails validation.
        /// </summary>
        EngineRequirement SelectedStandaloneEngine() {
            Need(config.product == "modmachine-engine","Not an engine catalog.");
            string file=At("standalone-engine.json");
            if(!File.Exists(file)) return null;
            var selected=json.Deserialize<EngineRequirement>(Encoding.UTF8.GetString(ReadSmall(file)));
            Need(selected!=null,"Invalid selected engine.");
            ValidateEngineRequirement(selected);
            return selected;
        }
        /// <summary>
        /// Opens a second, lock-free Updater on the selected engine's folder to read its state. It
        /// reports "Not installed" when the recorded digest differs from the selection.
        /// </summary>
        public string DescribeStandaloneEngine() {
            var selected=SelectedStandaloneEngine();
            if(selected==null) return "Not installed";
            string home=Path.Combine(EngineInstallDirectory(config),"v"+selected.sequence);
            using(var engine=new Updater(config,home,cancel,null)) {
                var state=engine.State();
                if(state.current!=selected.manifestSha256) return "Not installed";
                CheckEngineIdentity(engine.Local(state.current),selected);
                return selected.release;
            }
        }
        /// <summary>
        /// Reports an update only for an installed engine whose release name differs from the
        /// latest one offered. An engine that is not installed is never reported as updatable.
        /// </summary>
        public UpdateInfo CheckStandaloneEngine() {
            Need(config.product=="modmachine-engine","Not an engine catalog.");
            var info=CheckUpdates();
            info.installed=DescribeStandaloneEngine();
            info.updateAvailable=info.installed!="Not installed" && info.installed!=info.available;
            return info;
        }
        /// <summary>
        /// Installs the release the channel lists as latest. Single throws unless exactly one
        /// history entry has that name. The selection file is written only after EnsureEngine has
        /// installed and verified the engine.
        /// </summary>
        public void InstallStandaloneEngine() {
            Need(config.product=="modmachine-engine","Not an engine catalog.");
            Acquire(true);
            var info=CheckUpdates();
            var release=info.versions.Single(r=>r.release==info.available);
            var selected=new EngineRequirement {
                product="modmachine-engine",release=release.release,
                sequence=release.sequence,abi=1,
                manifestSha256=release.manifestSha256
            };
            EnsureEngine(selected,true);
            WriteAtomic(At("standalone-engine.json"),Encoding.UTF8.GetBytes(json.Serialize(selected)));
        }
        /// <summary>
        /// Returns the selected engine's runtime folder without verifying its files, or null when
        /// it is not installed or lacks MME.exe.
        /// </summary>
        public string InstalledStandaloneEngineRuntime() {
            var selected=SelectedStandaloneEngine();
            if(selected==null) return null;
            string home=Path.Combine(EngineInstallDirectory(config),"v"+selected.sequence);
            using(var engine=new Updater(config,home,cancel,null)) {
                var state=engine.State();
                if(state.current!=selected.manifestSha256) return null;
                CheckEngineIdentity(engine.Local(state.current),selected);
                string runtime=Path.Combine(home,"releases",state.current);
                return File.Exists(Path.Combine(runtime,"MME.exe"))?runtime:null;
            }
        }
        /// <summary>
        /// Makes sure the selected engine is installed, repairing it through EnsureEngine if
        /// needed. It then checks the executable and the showcase game against the signed manifest
        /// before handing back the folder.
        /// </summary>
        public string PrepareStandaloneEngine() {
            Acquire(true);
            var selected=SelectedStandaloneEngine();
            Need(selected!=null,"Install Mod Machine Engine first.");
            string home=EnsureEngine(selected,true);
            using(var engine=new Updater(config,Path.Combine(EngineInstallDirectory(config),"v"+selected.sequence),cancel,null)) {
                var manifest=engine.Local(selected.manifestSha256);
                foreach(string name in new[]{"MME.exe","mods/showcase/game.json","mods/showcase/Game.dll"}) {
                    var entry=manifest.files.SingleOrDefault(f=>f.path==name);
                    Need(entry!=null && GoodFile(Path.Combine(home,name),entry),
                        "Engine showcase is missing or damaged. Update or repair the engine.");
                }
            }
            return home;
        }
        /// <summary>
        /// Launches the engine executable with the showcase game folder as its only argument. Quote
        /// rejects paths containing a double quote.
        /// </summary>
        public Process OpenStandaloneEngine() {
            string runtime=PrepareStandaloneEngine();
            string executable=Path.Combine(runtime,"MME.exe");
            string game=Path.Combine(runtime,"mods","showcase");
            return Process.Start(new ProcessStartInfo(executable,"--game-directory="+Quote(game)) {
                WorkingDirectory=runtime,UseShellExecute=false});
        }
        /// <summary>
        /// A manifest satisfies a requirement only when product, release name, sequence and ABI all
        /// match. The digest is compared separately by the callers.
        /// </summary>
        static void CheckEngineIdentity(Manifest manifest, EngineRequirement requirement) {
            Need(manifest.product == requirement.product && manifest.release == requirement.release &&
                manifest.sequence == requirement.sequence && manifest.engineAbi == requirement.abi,
                "The engine release does not satisfy this game's requirement.");
        }
        /// <summary>
        /// Installs or repairs the engine, then puts its runtime folder first on the child's PATH
        /// and names it in an environment variable. A game folder with its own ModMachineEngine.dll
        /// is refused, because that copy could be loaded instead of the verified one.
        /// </summary>
        void PrepareEngineLaunch(ProcessStartInfo start, EngineRequirement requirement) {
            string runtime = EnsureEngine(requirement);
            if (runtime == null) return;
            Need(!File.Exists(Path.Combine(start.WorkingDirectory, "ModMachineEngine.dll")),
                "This game contains a bundled engine that would shadow its verified dependency. Repair the game.");
            start.EnvironmentVariables["PATH"] = runtime + Path.PathSeparator + start.EnvironmentVariables["PATH"];
            start.EnvironmentVariables["MOD_MACHINE_ENGINE_RUNTIME"] = runtime;
        }
        /// <summary>
        /// Runs the action in parallel with the instance's cancellation token. A failure is
        /// rethrown as its first inner exception with its original stack, except that a requested
        /// cancellation takes priority and surfaces as OperationCanceledException.
        /// </summary>
        void Workers<T>(IEnumerable<T> items, int count, Action<T> action) {
            try {
                Parallel.ForEach(items, new ParallelOptions {
                    MaxDegreeOfParallelism = count, CancellationToken = cancel
                }, action);
            } catch (AggregateException failure) {
                cancel.ThrowIfCancellationRequested();
                ExceptionDispatchInfo.Capture(failure.Flatten().InnerExceptions[0]).Throw();
                throw;
            }
        }
        /// <summary>
        /// Blocks until a slot frees or cancellation is requested, then claims the lowest free
        /// index. If the initial report throws, the flag and the slot are given back before
        /// rethrowing.
        /// </summary>
        DownloadLane BeginDownloadLane(long received, long total) {
            downloadLaneSlots.Wait(cancel);
            lock (downloadLaneGate) {
                for (int i = 0; i < downloadLanes.Length; i++) {
                    if (downloadLanes[i]) continue;
                    downloadLanes[i] = true;
                    var lane = new DownloadLane(this, i, received, total);
                    try {
                        lane.Report(received, total, true);
                        return lane;
                    } catch {
                        downloadLanes[i] = false;
                        downloadLaneSlots.Release();
                        throw;
                    }
                }
            }
            // Reached only if the flags and the semaphore count disagree. The slot taken by Wait
            // is returned before failing.
            downloadLaneSlots.Release();
            throw new InvalidOperationException("No download slot is available.");
        }
        /// <summary>
        /// Only during a dependency update without forced verification. It still refuses linked
        /// paths through NoLinks, then accepts an existing file whose length matches the signed
        /// size.
        /// </summary>
        bool ReuseInstalledDependencyFile(string path, Entry entry) {
            if (!ModDependencyUpdate || ForceVerification) return false;
            NoLinks(path); return File.Exists(path) && new FileInfo(path).Length==entry.size;
        }
        /// <summary>
        /// Fills a FileStamp from the open handle. It returns false when either Win32 call fails or
        /// the change time is not positive; such files are hashed every time and never cached.
        /// </summary>
        static bool Snapshot(FileStream file, out FileStamp stamp) {
            stamp = new FileStamp();
            BasicFileInformation basic;
            HandleFileInformation handle;
            if(!GetFileInformationByHandleEx(file.SafeFileHandle,0,out basic,(uint)Marshal.SizeOf(typeof(BasicFileInformation))) ||
               !GetFileInformationByHandle(file.SafeFileHandle,out handle) || basic.change<=0) return false;
            stamp=new FileStamp{
                length=file.Length,creation=basic.creation,write=basic.write,change=basic.change,
                volume=handle.volume,high=handle.indexHigh,low=handle.indexLow};
            return true;
        }
        /// <summary>
        /// Starts a verification pass of the given byte total. Math.Max(1,...) keeps
        /// AdvanceVerification from dividing by zero when the total is 0.
        /// </summary>
        void BeginVerification(long bytes) {
            verifyTotal=Math.Max(1,bytes);
            verifyDone=0;
            verifyPercent=0;
            cancel.ThrowIfCancellationRequested();
            TransferProgress("verify",0);
        }
        /// <summary>
        /// Capped at 99 and only rising, so only EndVerification reports 100. Done 1990 of 2000
        /// shows 99. These counters are unlocked, and the callers pass reportVerification
        /// only from sequential loops.
        /// </summary>
        void AdvanceVerification(long bytes) {
            cancel.ThrowIfCancellationRequested();
            verifyDone+=bytes;
            var percent=(int)Math.Min(99,verifyDone*100/verifyTotal);
            if(percent>verifyPercent) { verifyPercent=percent; TransferProgress("verify",percent); }
        }
        void EndVerification() {
            cancel.ThrowIfCancellationRequested();
            TransferProgress("verify",100);
        }
        /// <summary>
        /// The folder is normalised and its trailing separator dropped. The folder must then be 4
        /// to 85 characters long and not a UNC share. That length cap leaves room below At's
        /// 250-character limit for release digests and file paths.
        /// </summary>
        public Updater(Config config,string directory,CancellationToken cancel,Action<string,int> progress,Action<long,double> downloadSpeed=null) {
            this.config = config;
            this.cancel = cancel;
            this.progress = progress ?? delegate { };
            this.downloadSpeed = downloadSpeed ?? delegate { };
            root = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar);
            if(root.Length<4 || root.Length>85 || root.StartsWith(@"\\",StringComparison.Ordinal))
                throw new IOException("Choose a local install folder with a shorter path, such as C:\\Games\\BRIROREL.");
            // Channels are 1 to 32 lowercase letters, digits or hyphens starting with a letter or
            // digit. Only three product names are accepted.
            Need(Regex.IsMatch(config.channel??"",@"\A[a-z0-9][a-z0-9-]{0,31}\z"),"Invalid release channel.");
            Need(config.product=="brirorel" || config.product=="brirorel-server" || config.product=="modmachine-engine","Unsupported product.");
            NoLinks(root);
        }
        /// <summary>
        /// Accepts only 64 lowercase hex characters, the same form Hex produces, so an uppercase
        /// digest never compares equal to a computed one.
        /// </summary>
        static bool HashName(string s) { return s != null && Regex.IsMatch(s, @"\A[a-f0-9]{64}\z"); }
        public static string Hash(byte[] bytes) {
            using (var sha = SHA256.Create()) return Hex(sha.ComputeHash(bytes));
        }
        static string Hex(byte[] bytes) {
            return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
        }
        static string FileHash(string path) {
            using (var file = File.OpenRead(path))
            using (var sha = SHA256.Create()) return Hex(sha.ComputeHash(file));
        }
        /// <summary>
        /// Every validation failure becomes an IOException. Previous, EnsureEngine and GoodFile's
        /// callers rely on this to treat bad local data as repairable.
        /// </summary>
        static void Need(bool condition,string message){if(!condition)throw new IOException(message);}
        /// <summary>
        /// Scales progress across update steps. With 3 steps, stepIndex 1 and percent 50, it shows
        /// "Update 2 / 3" and an overall (100+50)/3 = 50 percent.
        /// </summary>
        void Tick(string text,int percent){cancel.ThrowIfCancellationRequested();progress(stepCount>0?"Update "+(stepIndex+1)+" / "+stepCount+" — "+stepRelease+" — "+text:text,stepCount>0?(stepIndex*100+percent)/stepCount:percent);}
        /// <summary>
        /// Walks from the path up to the drive root, rejecting any existing file or folder with the
        /// reparse-point attribute. Components that do not exist yet are skipped.
        /// </summary>
        public static void NoLinks(string path) {
            for (string current = Path.GetFullPath(path); !String.IsNullOrEmpty(current);
                 current = Path.GetDirectoryName(current)) {
                if (File.Exists(current) || Directory.Exists(current)) {
                    Need((File.GetAttributes(current) & FileAttributes.ReparsePoint)==0, "Linked install paths are not supported.");
                }
            }
        }
        /// <summary>
        /// Maps a forward-slash relative path into the install folder. The prefix test includes a
        /// separator, so a root of C:\Games\X does not accept C:\Games\XY. Length is checked both
        /// before and after normalisation, because ".." segments can change it.
        /// </summary>
        string At(string relative) {
            string candidate=Path.Combine(root,relative.Replace('/',Path.DirectorySeparatorChar));
            Need(candidate.Length<250,"This install location is too long for the game files. Use Change install folder in Downloads and choose a shorter path, then retry.");
            string full=Path.GetFullPath(candidate);
            Need(full.StartsWith(root+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase),"Path escaped the install folder.");
            Need(full.Length<250,"The install folder path is too long.");
            NoLinks(full); return full;
        }
        void DirectoryAt(string relative){Directory.CreateDirectory(At(relative));}
        /// <summary>
        /// The bytes are written and flushed to disk in a side file, then renamed over the target
        /// with MoveFileEx's replace-existing and write-through flags. Readers therefore see either
        /// the old or the new content.
        /// </summary>
        void WriteAtomic(string path,byte[] bytes){
            NoLinks(path); Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Never overwrite the old document directly.
            string temporary=path+".writing"; NoLinks(temporary);
            using(var file=new FileStream(temporary,FileMode.Create,FileAccess.Write,FileShare.None)) {
                file.Write(bytes,0,bytes.Length); file.Flush(true);
            }
            for(int attempt=0;;attempt++) {
                if(MoveFileEx(temporary,path,0x1|0x8)) return;
                int error=Marshal.GetLastWin32Error();
                // Access-denied, sharing and lock violations are retried 100 ms apart, up to five
                // attempts in all. Any other error fails at once.
                if(attempt<4 && (error==5||error==32||error==33)) { Thread.Sleep(100); continue; }
                throw new IOException("Unable to activate the saved update record.",new Win32Exception(error));
            }
        }

        /// <summary>
        /// Each instance does this once. An unmarked folder is adopted only when create is true and
        /// the folder is missing or empty. The marker is then written with CreateNew, so two
        /// launchers cannot both create it.
        /// </summary>
        void Acquire(bool create) {
            if (installLock != null) return;
            NoLinks(root); bool exists=File.Exists(At(".brirorel-install"));
            if(!exists) {
                // A client may not knowingly change an unmarked folder.
                Need(create,"BRIROREL has not been installed in this folder.");
                Need(!Directory.Exists(root) || !Directory.EnumerateFileSystemEntries(root).Any(),"Choose an empty folder for BRIROREL.");
                Directory.CreateDirectory(root);
                using(var file=new FileStream(At(".brirorel-install"),FileMode.CreateNew,FileAccess.Write,FileShare.None)) {
                    var marker=Encoding.ASCII.GetBytes(Marker); file.Write(marker,0,marker.Length); file.Flush(true);
                }
            }
            // Runs on every first Acquire, including right after creating the marker, so a folder
            // with any other marker text is refused.
            Need(new FileInfo(At(".brirorel-install")).Length==Marker.Length && File.ReadAllText(At(".brirorel-install"))==Marker,"This is not a managed BRIROREL installation.");
            try {
                installLock=new FileStream(At(".update.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);
            } catch(IOException) {
                throw new IOException("Another BRIROREL launcher is working in this folder. Close it and try again.");
            }
        }
        /// <summary>
        /// A missing current.json yields an empty record whose current is null. A present record
        /// must carry valid digests and a positive highestSequence.
        /// </summary>
        Installed State() {
            if(!File.Exists(At("current.json"))) return new Installed();
            var state=Decode<Installed>(ReadSmall(At("current.json")));
            Need(state!=null && HashName(state.current) && (state.previous==null || HashName(state.previous)) && state.highestSequence>0,"The installed release record is damaged.");
            return state;
        }
        void Save(Installed state) {
            WriteAtomic(At("current.json"),Encoding.UTF8.GetBytes(json.Serialize(state)));
        }
        /// <summary>
        /// The decoder throws on invalid UTF-8 instead of substituting characters. The exception it
        /// raises derives from ArgumentException, which Previous treats as a damaged local release.
        /// </summary>
        T Decode<T>(byte[] bytes) { return json.Deserialize<T>(new UTF8Encoding(false,true).GetString(bytes)); }
        byte[] ReadSmall(string path) {
            Need(new FileInfo(path).Length<=MaxDocument,"Release document is too large.");
            return File.ReadAllBytes(path);
        }
        /// <summary>
        /// The signature is checked over the raw payload bytes with the configured RSA key, using
        /// SHA-256 and a key of at least 2048 bits. The payload is only parsed after that check
        /// passes.
        /// </summary>
        T Verify<T>(byte[] bytes) {
            Envelope envelope=Decode<Envelope>(bytes);
            Need(envelope!=null && envelope.payload!=null && envelope.signature!=null,"Invalid release signature envelope.");
            byte[] payload=Convert.FromBase64String(envelope.payload);
            byte[] signature=Convert.FromBase64String(envelope.signature);
            using(var rsa=new RSACryptoServiceProvider()) {
                rsa.PersistKeyInCsp=false;
                rsa.ImportParameters(new RSAParameters {
                    Modulus=Convert.FromBase64String(config.publicKeyModulus),
                    Exponent=Convert.FromBase64String(config.publicKeyExponent)
                });
                Need(rsa.KeySize>=2048 && rsa.VerifyData(payload,CryptoConfig.MapNameToOID("SHA256"),signature),
                    "The release signature is invalid. No update was installed.");
            }
            return Decode<T>(payload);
        }
        /// <summary>
        /// Paths are 1 to 180 characters of '/'-separated segments. Each segment starts
        /// alphanumeric, uses only letters, digits, '_', '.', '-' and spaces, does not end in a dot
        /// or space, and is not a reserved Windows device name such as "aux" or "com1.txt".
        /// </summary>
        public static void ValidateName(string name) {
            Need(!String.IsNullOrEmpty(name) && name.Length<=180,"Invalid release file path.");
            var parts=name.Split('/');
            foreach(var part in parts)
                Need(Regex.IsMatch(part,@"\A[A-Za-z0-9][A-Za-z0-9_. -]*\z") && !part.EndsWith(".") && !part.EndsWith(" ") && !Regex.IsMatch(part,@"\A(con|prn|aux|nul|com[0-9]|lpt[0-9])(\.|\z)",RegexOptions.IgnoreCase),"Unsafe release file path.");
            // Keeps releases from claiming the user data folder, the state record or the launcher
            // name, compared in lowercase, as the first path segment.
            Need(!new[]{"userdata","current.json","brirorel launcher.exe"}.Contains(parts[0].ToLowerInvariant()),"Reserved release file path.");
        }
        /// <summary>
        /// The digest is the SHA-256 of the whole envelope file, not of the payload, so the file on
        /// disk or from the feed must match byte for byte before its signature is checked.
        /// </summary>
        Manifest Validate(byte[] envelope,string digest) {
            Need(HashName(digest) && Hash(envelope)==digest,"The release manifest is damaged.");
            var manifest=Verify<Manifest>(envelope);
            Need(manifest!=null && manifest.schemaVersion==1 && manifest.product==config.product && manifest.channel==config.channel && manifest.sequence>0 && manifest.userdataLayout=="install-root-v1" && Regex.IsMatch(manifest.release??"",@"\A[a-z0-9][a-z0-9-]{0,79}\z"),"Unsupported BRIROREL release.");
            // Only manifests requiring launcher protocol 1 to 3 are accepted. Anything higher asks
            // the user for a newer installer.
            Need(manifest.minimumLauncherVersion>=1 && manifest.minimumLauncherVersion<=3,"This release needs a newer DC Aftermath installer. Download the latest installer.");
            Need(manifest.releaseNotes==null || manifest.releaseNotes.Length<=24000,"Release notes are too long.");
            Need(manifest.files!=null && manifest.files.Length>0 && manifest.files.Length<=100000 && manifest.chunks!=null && manifest.chunks.Count<=100000,"Invalid release inventory.");
            // Chunk keys and compressed hashes must be lowercase SHA-256 names, and every chunk
            // must have a positive size and download length within the caps.
            foreach(var chunk in manifest.chunks) Need(HashName(chunk.Key) && chunk.Value!=null && HashName(chunk.Value.compressedSha256) && chunk.Value.size>0 && chunk.Value.size<=MaxChunk && chunk.Value.downloadBytes>0 && chunk.Value.downloadBytes<=MaxChunk+131072,"Invalid release chunk.");
            // Packs are optional. When present, every chunk belongs to exactly one pack, each
            // pack's download length equals the sum of its chunks' downloadBytes, and a pack is at
            // most 64 MiB.
            if(manifest.packs!=null) {
                Need(manifest.packs.Count>0 && manifest.packs.Count<=manifest.chunks.Count,"Invalid pack inventory.");
                var packedChunks=new HashSet<string>();
                foreach(var pack in manifest.packs) {
                    Need(HashName(pack.Key) && pack.Value!=null && pack.Value.downloadBytes>0 && pack.Value.downloadBytes<=67108864 && pack.Value.chunks!=null && pack.Value.chunks.Length>0,"Invalid download pack.");
                    long packSize=0;
                    foreach(var id in pack.Value.chunks) {
                        Need(id!=null && manifest.chunks.ContainsKey(id) && packedChunks.Add(id),"Invalid pack membership.");
                        packSize+=manifest.chunks[id].downloadBytes;
                    }
                    Need(packSize==pack.Value.downloadBytes,"Invalid pack length.");
                }
                Need(packedChunks.Count==manifest.chunks.Count,"Incomplete download packs.");
            }
            var paths=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Files may total at most 214748364800 bytes (200 GiB). Each file's size must equal
            // the sum of its chunks' decompressed sizes.
            long fileLimit=214748364800,total=0;
            foreach(var file in manifest.files) {
                Need(file!=null,"Missing release file.");
                ValidateName(file.path); Need(paths.Add(file.path) && HashName(file.sha256) && file.size>=0 && file.chunks!=null && file.chunks.Length<=100000,"Invalid release file.");
                long size=0;
                foreach(var id in file.chunks) { Need(id!=null && manifest.chunks.ContainsKey(id),"Missing release chunk."); size+=manifest.chunks[id].size; }
                Need(file.size==size && (total+=size)<=fileLimit,"Invalid release size.");
                // Called only for its checks, so a path that would escape or exceed the length
                // limit under this digest's folder fails now, before any download.
                At("releases/"+digest+"/"+file.path);
            }
            // Rejects a path that is also used as a folder by another entry. With "a" and "a/b"
            // both listed, for example, the prefix "a" of "a/b" is itself a file, so validation
            // fails.
            foreach(var path in paths) { int slash=path.LastIndexOf('/');
                while(slash>=0) { Need(!paths.Contains(path.Substring(0,slash)),"File and folder paths collide."); if(slash==0) break; slash=path.LastIndexOf('/',slash-1); }
            }
            ValidateEngineRequirement(manifest.requiresEngine);
            // Manifests with an engine requirement must also require launcher protocol 3.
            Need(manifest.requiresEngine==null || manifest.minimumLauncherVersion>=3,
                "Engine dependencies require launcher protocol 3.");
            if(config.product=="modmachine-engine") Need(manifest.requiresEngine==null && manifest.engineAbi==1,"Invalid engine ABI or recursive dependency.");
            if(manifest.requiresEngine!=null) Need(!manifest.files.Any(f=>f.path.Equals("ModMachineEngine.dll",StringComparison.OrdinalIgnoreCase)),"Game must not bundle its engine dependency.");
            // Each product's release must include its own entry points, matched by exact path.
            string[] required=config.product=="modmachine-engine"?new[]{"ModMachineEngine.dll", "engine.json"}:config.product=="brirorel-server"?new[]{"DC2Server.exe","ModMachineServer.exe","server.json"}:new[]{"BRIROREL.exe"};
            foreach(var entry in required) Need(manifest.files.Any(f=>f.path==entry),entry+" is missing from the release.");
            return manifest;
        }
        /// <summary>
        /// Builds a feed URL from the configured base, which must be an absolute HTTPS address
        /// without user info, query or fragment. Update calls it up front so a missing feed fails
        /// before any disk work.
        /// </summary>
        Uri Address(string relative){
            Uri baseUri;
            Need(Uri.TryCreate(config.feedBaseUrl,UriKind.Absolute,out baseUri),"The release service is not connected yet.");
            // The feed must be a secure HTTPS endpoint without embedded
            // credentials, query, or fragment.
            Need(baseUri.Scheme=="https" && String.IsNullOrEmpty(baseUri.UserInfo) && String.IsNullOrEmpty(baseUri.Query) && String.IsNullOrEmpty(baseUri.Fragment),"The release service requires a secure HTTPS address.");
            return new Uri(baseUri.AbsoluteUri.TrimEnd('/')+"/"+relative);
        }
        /// <summary>
        /// Redirects are refused and responses are not decompressed by the client. Only chunk and
        /// pack requests start the speed clock and carry the access token.
        /// </summary>
        HttpWebRequest Request(string relative) {
            lock(progressGate) if((relative.StartsWith("chunks/") || relative.StartsWith("packs/")) && !downloadClock.IsRunning) downloadClock.Start();
            var request=(HttpWebRequest)WebRequest.Create(Address(relative));
            request.AllowAutoRedirect=false;request.ServicePoint.ConnectionLimit=Math.Max(request.ServicePoint.ConnectionLimit,DownloadWorkers);
            if(GameAccessToken!=null && (relative.StartsWith("chunks/")||relative.StartsWith("packs/")))
                lock(tokenGate) request.Headers["Authorization"]="Bearer "+GameAccessToken();
            request.Timeout=30000; request.ReadWriteTimeout=30000; request.UserAgent="BRIROREL-Launcher/1";
            request.AutomaticDecompression=DecompressionMethods.None;
            // A signed manifest must never be answered from a local HTTP cache.
            request.CachePolicy=new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
            return request;
        }
        /// <summary>
        /// Opens a response, optionally from a byte offset, and hands the caller a registration
        /// that aborts the request on cancellation. A 429 or rate-limit failure moves the shared
        /// retry deadline later, and the call is retried up to five times.
        /// </summary>
        HttpWebResponse OpenResponse(string relative,long offset,out CancellationTokenRegistration registration) {
            registration=default(CancellationTokenRegistration);
            for(int attempt=0;;attempt++) {
                DateTime deadline;
                lock(retryGate) deadline=downloadRetryAt;
                // Waits in slices of at most one second, so cancellation and a deadline moved by
                // another worker are noticed promptly.
                while(deadline>DateTime.UtcNow) {
                    cancel.ThrowIfCancellationRequested();
                    lock(progressGate) Tick("Download service busy. Waiting to retry automatically…",0);
                    cancel.WaitHandle.WaitOne((int)Math.Min(1000,Math.Max(1,(deadline-DateTime.UtcNow).TotalMilliseconds)));
                    lock(retryGate) deadline=downloadRetryAt;
                }
                cancel.ThrowIfCancellationRequested();
            try {
                var request=Request(relative);
                if(offset>0) request.AddRange(offset);
                registration=cancel.Register(request.Abort);
                return (HttpWebResponse)request.GetResponse();
            } catch(RateLimitException rateLimit) {
                registration.Dispose(); cancel.ThrowIfCancellationRequested();
                if(attempt>=5) throw;
                lock(retryGate) if(rateLimit.RetryAt>downloadRetryAt) downloadRetryAt=rateLimit.RetryAt;
            } catch(WebException exception) {
                registration.Dispose(); cancel.ThrowIfCancellationRequested();
                var response=exception.Response as HttpWebResponse;
                if(response==null || response.StatusCode!=(HttpStatusCode)429 || attempt>=5) {
                    if(response!=null) response.Dispose(); throw;
                }
                // The fallback passed to Deadline doubles with each attempt and stops at 60: 2, 4,
                // 8, 16, then 32 for attempts 0 to 4.
                deadline=RateLimitException.Deadline(response.Headers["Retry-After"],Math.Min(60,2<<attempt));
                response.Dispose();
                lock(retryGate) if(deadline>downloadRetryAt) downloadRetryAt=deadline;
            } catch { registration.Dispose(); throw; }
            }
        }
        /// <summary>
        /// Adds to the running total under progressGate. Speed and download percent are reported at
        /// most every 500 ms, and the percent stops at 99 so only the final TransferProgress call
        /// shows 100.
        /// </summary>
        void Downloaded(int count) {lock(progressGate){Metrics.downloadedBytes+=count;
            if(downloadClock.ElapsedMilliseconds-lastSpeedUpdate>=500){double speed=Metrics.downloadedBytes/Math.Max(.001,downloadClock.Elapsed.TotalSeconds);downloadSpeed(Metrics.downloadedBytes,speed);lastSpeedUpdate=downloadClock.ElapsedMilliseconds;
                if(transferBytes>0) TransferProgress("download",(int)Math.Min(99,Metrics.downloadedBytes*100/transferBytes));}}}
        /// <summary>
        /// Reads a whole response into memory. A declared length above the limit fails at once, and
        /// an undeclared length (-1) is bounded by the check inside the read loop. Content paths
        /// get a progress lane, which is disposed last, after the response and registration.
        /// </summary>
        byte[] Fetch(string relative,int maximumBytes=MaxDocument) {
            bool content=relative.StartsWith("chunks/")||relative.StartsWith("packs/")||relative.StartsWith("downloads/");
            DownloadLane lane=content?BeginDownloadLane(0,0):null;
            CancellationTokenRegistration cancelRegistration;
            using(lane)
            using(var response=OpenResponse(relative,0,out cancelRegistration))
            using(var registration=cancelRegistration) {
                Need(response.StatusCode==HttpStatusCode.OK && response.ContentLength<=maximumBytes,"Unable to read the release service.");
                if(lane!=null) lane.Report(0,Math.Max(0,response.ContentLength),true);
                using(var stream=response.GetResponseStream()) using(var output=new MemoryStream()) {
                    var buffer=new byte[65536]; int count;
                    // A cancellation aborts the request, and a read then in progress throws (under
                    // Mono a WebException) or, under Mono, ends with 0: either way it surfaces as
                    // OperationCanceledException like the others.
                    while((count=ReadUnlessCancelled(stream,buffer))>0) {
                        cancel.ThrowIfCancellationRequested();
                        Need(output.Length+count<=maximumBytes,"Release download is too large.");
                        output.Write(buffer,0,count);
                        if(lane!=null) lane.Report(output.Length,Math.Max(0,response.ContentLength));
                    }
                    cancel.ThrowIfCancellationRequested();
                    if(lane!=null) {lane.Report(output.Length,Math.Max(0,response.ContentLength));lane.Complete();}
                    return output.ToArray();
                }
            }
        }
        int ReadUnlessCancelled(Stream stream,byte[] buffer) {
            try { return stream.Read(buffer,0,buffer.Length); }
            catch(Exception) when(cancel.IsCancellationRequested) { throw new OperationCanceledException(cancel); }
        }
        /// <summary>
        /// Checks that a file matches a signed entry by length and SHA-256. With allowCached, an
        /// immutable asset under releases/ can skip hashing when the cache holds a memo for the
        /// same path and hash whose FileStamp is unchanged and younger than five minutes.
        /// </summary>
        bool GoodFile(string path,Entry f,bool allowCached=false,bool reportVerification=false) {
            cancel.ThrowIfCancellationRequested();
            NoLinks(path);
            if(!File.Exists(path)) { if(reportVerification) AdvanceVerification(f.size); return false; }
            using(var file=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read)) {
                // A missing or wrongly sized file still advances verification by its full size, so
                // the progress total stays consistent.
                if(file.Length!=f.size) { if(reportVerification) AdvanceVerification(f.size); return false; }
                bool immutable=allowCached && !ForceVerification &&
                    IsImmutableCookedAssetPath(f.path) &&
                    Path.GetFullPath(path).StartsWith(Path.Combine(root,"releases")+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase);

                FileStamp stamp=new FileStamp();
                bool stable=immutable && Snapshot(file,out stamp);
                string key=Path.GetFullPath(path)+"|"+f.sha256;
                bool remembered=false;
                if(stable) lock(verificationCacheGate) {
                    VerificationMemo entry;
                    if(verificationCache.TryGetValue(key,out entry)
                       && entry.expires>Stopwatch.GetTimestamp()
                       && entry.stamp.Same(stamp)) remembered=true;
                }
                if(remembered) {
                    Interlocked.Increment(ref VerificationCacheHits);
                    if(reportVerification) AdvanceVerification(f.size);
                    return true;
                }
                string actual;
                // The buffer is 256 KiB for larger files, otherwise the file size but at least
                // 4096 bytes. A 10,000-byte file uses a 10,000-byte buffer, and an empty file uses
                // 4096.
                using(var sha=SHA256.Create()) { var buffer=new byte[262144<f.size?262144:(int)Math.Max(4096,f.size)]; int count; while((count=file.Read(buffer,0,buffer.Length))>0){ cancel.ThrowIfCancellationRequested(); sha.TransformBlock(buffer,0,count,buffer,0); Interlocked.Add(ref VerificationHashBytes,count); if(reportVerification)AdvanceVerification(count);} sha.TransformFinalBlock(new byte[0],0,0); actual=Hex(sha.Hash); }
                bool good=actual==f.sha256;
                // A memo is stored only when the hash matched and the file's stamp is identical
                // before and after hashing, so a file written during hashing is not cached.
                // Otherwise any old memo for the key is dropped.
                if(stable) {
                    FileStamp after;
                    if(good && Snapshot(file,out after) && stamp.Same(after)) lock(verificationCacheGate) {
                        var entry=new VerificationMemo{key=key,stamp=after,expires=Stopwatch.GetTimestamp()+Stopwatch.Frequency*300};
                        verificationCache[key]=entry; verificationOrder.Enqueue(entry);
                        // Evicts in insertion order. A queued memo removes its key only when the
                        // dictionary still holds that same memo, not a newer one.
                        while(verificationOrder.Count>VerificationCacheLimit) {
                            var old=verificationOrder.Dequeue();
                            if(verificationCache.TryGetValue(old.key,out entry) && ReferenceEquals(entry,old)) verificationCache.Remove(old.key);
                        }
                    } else lock(verificationCacheGate) verificationCache.Remove(key);
                }
                return good;
            }
        }
        /// <summary>
        /// Downloads whole packs for the missing chunks and splits each into per-chunk cache files.
        /// A pack is skipped when it contains a chunk that is not needed, when any of its chunks
        /// has a single-chunk download in progress, or when all its chunks are already cached and
        /// valid. EnsureChunk then fetches whatever remains.
        /// </summary>
        void PreparePacks(Manifest m, HashSet<string> needed) {
            if(m.packs==null) return;
            DirectoryAt("cache"); int completed=0;
            Workers(m.packs,DownloadWorkers,p=>{
                cancel.ThrowIfCancellationRequested();
                if(!p.Value.chunks.All(needed.Contains) || p.Value.chunks.Any(id=>File.Exists(At("cache/"+id+".part"))) || p.Value.chunks.All(id=>{
                    string file=At("cache/"+id+".gz");
                    return File.Exists(file) && new FileInfo(file).Length==m.chunks[id].downloadBytes && FileHash(file)==m.chunks[id].compressedSha256; })) return;
                string packPath=At("cache/"+p.Key+".pack.part"); long packPos=File.Exists(packPath)?new FileInfo(packPath).Length:0;
                // A partial pack larger than the signed length is discarded and downloaded from
                // the start.
                if(packPos>p.Value.downloadBytes) { File.Delete(packPath); packPos=0; }
                using(var lane=packPos<p.Value.downloadBytes?BeginDownloadLane(packPos,p.Value.downloadBytes):null) {
                if(packPos<p.Value.downloadBytes) { CancellationTokenRegistration registration;
                  using(var response=OpenResponse("packs/"+p.Key+".bin",packPos,out registration))
                  using(registration) {
                    // A full 200 response restarts the file from zero. A 206 response is accepted
                    // only for a resume whose Content-Range matches exactly. With 1000 bytes
                    // already saved of 5000, for example, it must be "bytes 1000-4999/5000".
                    if(response.StatusCode==HttpStatusCode.OK) packPos=0;
                    else Need(packPos>0 && response.StatusCode==HttpStatusCode.PartialContent && response.Headers["Content-Range"]=="bytes "+packPos+"-"+(p.Value.downloadBytes-1)+"/"+p.Value.downloadBytes,"Invalid resumed pack response.");
                    Need((response.ContentLength==-1 || response.ContentLength==p.Value.downloadBytes-packPos),"Invalid pack download length.");
                    if(lane!=null) lane.Report(packPos,p.Value.downloadBytes);
                    using(var stream=response.GetResponseStream()) using(var output=new FileStream(packPath,packPos==0?FileMode.Create:FileMode.Append,FileAccess.Write,FileShare.None)) {
                        var buffer=new byte[65536]; int count; long nextProgress=0;
                        while((count=stream.Read(buffer,0,buffer.Length))>0) {
                            cancel.ThrowIfCancellationRequested();
                            Need(output.Length+count<=p.Value.downloadBytes,"Download pack is too large.");
                            output.Write(buffer,0,count); Downloaded(count);
                            if(lane!=null) lane.Report(output.Length,p.Value.downloadBytes);
                            if(output.Length>=nextProgress) {
                                // The percent shown counts finished packs, not bytes. It is
                                // refreshed after roughly every MiB written to the current pack.
                                lock(progressGate) Tick("Downloading content with "+DownloadWorkers+" connections",(int)((100L*completed)/m.packs.Count));
                                nextProgress=output.Length+1048576;
                            }
                        } output.Flush(true);
                    }
                  }}
                  Need(new FileInfo(packPath).Length==p.Value.downloadBytes,"Download interrupted. Run Install / Repair to resume.");
                  // The whole pack must hash to its key. A bad pack is deleted so the next run
                  // downloads it fresh instead of resuming from it.
                  if(FileHash(packPath)!=p.Key) { File.Delete(packPath); throw new IOException("Download pack integrity check failed."); }
                  if(lane!=null) lane.Complete();
                }
                    // Chunks are laid out back to back in the order the pack lists them, each
                    // taking exactly its downloadBytes. Each is checked against its compressed
                    // hash and written atomically as cache/{id}.gz.
                    using(var source=File.OpenRead(packPath)) foreach(var id in p.Value.chunks) {
                        var chunk=m.chunks[id]; var data=new byte[chunk.downloadBytes]; var at=0; int count;
                        while(at<data.Length&&(count=source.Read(data,at,data.Length-at))>0) at+=count;
                        Need(at==data.Length&&Hash(data)==chunk.compressedSha256,"Pack chunk integrity check failed.");
                        WriteAtomic(At("cache/"+id+".gz"),data);
                    }
                    File.Delete(packPath); lock(progressGate) completed++;
            });
        }
        /// <summary>
        /// Makes sure cache/{id}.gz exists and matches its compressed hash, resuming a .part
        /// download when allowed. With download false, any absent or wrong cache file is an error,
        /// because unpacking expects every chunk already fetched.
        /// </summary>
        void EnsureChunk(string id,Chunk info,bool download=true) {
            string gz=At("cache/"+id+".gz"), part=At("cache/"+id+".part"); DirectoryAt("cache");
            if(File.Exists(gz) && (new FileInfo(gz).Length!=info.downloadBytes || FileHash(gz)!=info.compressedSha256)) {
                Need(download,"Cached content changed during unpacking. Retry to repair the download.");
                File.Delete(gz);
            }
            if(!File.Exists(gz)) {
                Need(download,"Cached content changed during unpacking. Retry to repair the download.");
                // A partial file longer than the signed length is thrown away and the download
                // restarts at zero.
                long position=File.Exists(part)?new FileInfo(part).Length:0;
                if(position>info.downloadBytes) { File.Delete(part); position=0; }
                using(var lane=position<info.downloadBytes?BeginDownloadLane(position,info.downloadBytes):null) {
                if(position<info.downloadBytes) { CancellationTokenRegistration registration;
                using(var response=OpenResponse("chunks/"+id+".gz",position,out registration))
                using(registration) {
                    if(response.StatusCode==HttpStatusCode.OK) position=0;
                    else Need(position>0 && response.StatusCode==HttpStatusCode.PartialContent && response.Headers["Content-Range"]=="bytes "+position+"-"+(info.downloadBytes-1)+"/"+info.downloadBytes,"Invalid resumed download response.");
                    Need(response.ContentLength==-1 || response.ContentLength==info.downloadBytes-position,"The download length is incorrect.");
                    if(lane!=null) lane.Report(position,info.downloadBytes);
                    using(var stream=response.GetResponseStream()) using(var file=new FileStream(part,position==0?FileMode.Create:FileMode.Append,FileAccess.Write,FileShare.None)) {
                        var buffer=new byte[65536]; int count;
                        while((count=stream.Read(buffer,0,buffer.Length))>0) {
                            cancel.ThrowIfCancellationRequested();
                            Need(file.Length+count<=info.downloadBytes,"The download is larger than expected.");
                            file.Write(buffer,0,count); Downloaded(count);
                            if(lane!=null) lane.Report(file.Length,info.downloadBytes);
                        }
                        file.Flush(true);
                    }
                }}
                Need(new FileInfo(part).Length==info.downloadBytes,"The download was interrupted. Run the update again to resume.");
                if(FileHash(part)!=info.compressedSha256) { File.Delete(part); throw new IOException("A download failed its integrity check. Please try again."); }
                File.Move(part,gz);
                if(lane!=null) lane.Complete();
                }
            }
        }
        /// <summary>
        /// Decompresses into a buffer of exactly the signed size and requires the stream to end
        /// there. The SHA-256 of the decompressed bytes must equal the chunk id.
        /// </summary>
        byte[] ChunkBytes(string id,Chunk info,bool download=true) {
            EnsureChunk(id,info,download); string gz=At("cache/"+id+".gz");
            var data=new byte[info.size]; using(var file=File.OpenRead(gz)) using(var gzip=new GZipStream(file,CompressionMode.Decompress)){int at=0,count;while(at<data.Length&&(count=gzip.Read(data,at,data.Length-at))>0){cancel.ThrowIfCancellationRequested();at+=count;} Need(at==data.Length && gzip.ReadByte()==-1,"Invalid decompressed download size.");}
            Need(Hash(data)==id,"The downloaded content is damaged."); return data;
        }
        /// <summary>
        /// Rereads the stored envelope and repeats the full hash, signature and content validation
        /// on every call, so nothing from an earlier read is trusted.
        /// </summary>
        Manifest Local(string digest) {
            Need(HashName(digest),"No installed release.");
            return Validate(ReadSmall(At("releases/"+digest+"/.brirorel-release.json")),digest);
        }
        /// <summary>
        /// Maps each chunk id to the first file in the current release that contains it, together
        /// with its byte offset. A file made of chunk a (100 bytes) then chunk b (50 bytes) gives a
        /// at offset 0 and b at offset 100.
        /// </summary>
        Dictionary<string,LocalChunk> Index(Installed state,Manifest m) {
            var result=new Dictionary<string,LocalChunk>();
            if(state.current==null || m==null) return result;
            foreach(var file in m.files) {
                string path=At("releases/"+state.current+"/"+file.path); long offset=0;
                foreach(var id in file.chunks) { if(!result.ContainsKey(id)) result.Add(id,new LocalChunk{path=path,offset=offset}); offset+=m.chunks[id].size; }
            }
            return result;
        }
        /// <summary>
        /// Reads a chunk straight out of an installed file and returns null on any shortfall or
        /// hash mismatch. The planning scan passes countReuse false so the same bytes are not
        /// counted again during unpacking.
        /// </summary>
        byte[] Reuse(LocalChunk local,string id,int size,bool countReuse=true) {
            NoLinks(local.path); if(!File.Exists(local.path)) return null;
            var data=new byte[size];
            using(var file=File.OpenRead(local.path)) {
                if(file.Length<local.offset+size) return null;
                file.Position=local.offset;
                int at=0,count; while(at<size&&(count=file.Read(data,at,size-at))>0) at+=count;
                if(at!=size || Hash(data)!=id) return null;
            }
            if(countReuse) Interlocked.Add(ref Metrics.reusedBytes,size);
            return data;
        }
        /// <summary>
        /// Refuses to continue while a game or server process runs an executable from inside this
        /// folder. A process whose modules cannot be read blocks the update, while a process that
        /// exits during the check is ignored.
        /// </summary>
        void NotRunning() {
            foreach(var name in config.product=="brirorel-server"?new[]{"DC2Server","ModMachineServer"}:new[]{"BRIROREL"}) foreach(var process in Process.GetProcessesByName(name))using(process){
                try { var path=process.MainModule.FileName; Need(!Path.GetFullPath(path).StartsWith(root+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase),"Close BRIROREL before updating or switching versions."); }
                catch(Win32Exception) { throw new IOException("Unable to check the running BRIROREL game. Close it before updating."); }
                catch(InvalidOperationException) {}
            }
        }
        /// <summary>
        /// Hashes every file of a release, allowing cached verifications, and reports per-file and
        /// per-byte progress. Any mismatch fails the whole check.
        /// </summary>
        void VerifyFiles(Manifest m,string digest) {
            int index=0;BeginVerification(m.files.Sum(f=>f.size));
            foreach(var file in m.files) {
                Tick("Checking "+file.path,index++*100/m.files.Length);
                Need(GoodFile(At("releases/"+digest+"/"+file.path),file,true,true),"An installed file is damaged. Use Install / Repair to restore it.");
            }
            EndVerification();
        }
        /// <summary>
        /// Walks the tree depth-first and rejects any linked entry before RemoveTree deletes
        /// anything recursively.
        /// </summary>
        void CheckTree(string relative) {
            string full=At(relative); if(!Directory.Exists(full)) return;
            var stack=new Stack<string>(); stack.Push(full);
            while(stack.Count>0) foreach(string path in Directory.EnumerateFileSystemEntries(stack.Pop())) {
                NoLinks(path); if(Directory.Exists(path)) stack.Push(path);
            }
        }
        void RemoveTree(string relative) { CheckTree(relative); string full=At(relative); if(Directory.Exists(full)) Directory.Delete(full,true); }
        /// <summary>
        /// Removes releases, staging and cache but leaves userdata and the install marker. Every
        /// tree is checked before anything is deleted, and current.json goes first so an
        /// interrupted removal leaves no record naming a half-deleted release.
        /// </summary>
        public void UninstallGame() {
            Acquire(false); NotRunning();
            // Validate the complete managed tree before touching current.json;
            // a rejected folder stays playable.
            string[] owned={"releases","staging","cache"};
            foreach(string folder in owned) CheckTree(folder);
            string current=At("current.json"), temporary=At("current.json.writing");
            // Checked again right before the first deletion, because a game could have started
            // while the trees were being walked.
            cancel.ThrowIfCancellationRequested(); NotRunning();
            File.Delete(current); File.Delete(temporary);
            for(int i=0;i<owned.Length;i++) {
                progress("Removing game "+owned[i]+"…",i*100/owned.Length);
                RemoveTree(owned[i]);
            }
            progress("Game uninstalled. Saves and settings preserved.",100);
        }
        /// <summary>
        /// Keeps the current and previous releases and drops other digest-named folders in
        /// releases/. All digest-named staging folders are removed, while names like repair-backup
        /// are left for Recover. The chunk cache is cleared entirely.
        /// </summary>
        void Prune(Installed state) {
            foreach(var rootName in new[]{"releases","staging"}) {
                string full=At(rootName);
                if(!Directory.Exists(full)) continue;
                foreach(var folder in Directory.GetDirectories(full)) {
                    string name=Path.GetFileName(folder);
                    if(HashName(name) && (rootName=="staging" || (name!=state.current && name!=state.previous))) RemoveTree(rootName+"/"+name);
                }
            }
            RemoveTree("cache");
        }
        /// <summary>
        /// Fetches and verifies the signed channel head. The head's sequence must not fall below
        /// the highest sequence ever installed, and its expiry, in the strict form
        /// yyyy-MM-ddTHH:mm:ssZ, must lie in the future. The manifest it names is then fetched and
        /// must agree on sequence and release name.
        /// </summary>
        Manifest Latest(Installed state,out Head head,out byte[] envelope) {
            head=Verify<Head>(Fetch("channels/"+config.channel+".json",MaxDocument));
            Need(head!=null && head.schemaVersion==1 && head.product==config.product && head.channel==config.channel && head.sequence>0 && head.sequence>=state.highestSequence && HashName(head.manifestSha256),"The release channel is invalid or older than your installed update.");
            DateTime expiry; Need(DateTime.TryParseExact(head.expiresUtc,"yyyy-MM-dd'T'HH:mm:ss'Z'",CultureInfo.InvariantCulture,DateTimeStyles.AssumeUniversal|DateTimeStyles.AdjustToUniversal,out expiry) && expiry>DateTime.UtcNow,"The release listing has expired. Please try again after it is refreshed.");
            envelope=Fetch("manifests/"+head.manifestSha256+".json",MaxDocument); var manifest=Validate(envelope,head.manifestSha256);
            Need(manifest.sequence==head.sequence && manifest.release==head.release,"The release listing does not match the signed files.");
            Need(manifest.releaseNotes==null || manifest.releaseNotes.Length<=24000,"Release notes are too long.");
            return manifest;
        }
        /// <summary>
        /// Checks the signed history and returns what to install. The history's sequences must
        /// strictly increase, its digests must be unique, and it must end at the head. Both returns
        /// build a one-element list: either the named TargetRelease or the latest build.
        /// </summary>
        List<PlannedRelease> Plan(Installed state) {
            Head head; byte[] headEnvelope; var final=Latest(state,out head,out headEnvelope);
            var history=head.releases ?? new[]{new ReleaseRef{sequence=head.sequence,release=head.release,manifestSha256=head.manifestSha256}};
            Need(history.Length>0 && history.Length<=1000,"Invalid release history.");
            int previousSequence=0; var digests=new HashSet<string>();
            foreach(var item in history) {
                Need(item!=null && item.sequence>previousSequence && item.sequence<=head.sequence && HashName(item.manifestSha256) && digests.Add(item.manifestSha256) && Regex.IsMatch(item.release??"",@"\A[a-z0-9][a-z0-9-]{0,79}\z"),"Invalid release history order.");
                previousSequence=item.sequence;
            }
            var latest=history[history.Length-1];
            Need(latest.sequence==head.sequence && latest.release==head.release && latest.manifestSha256==head.manifestSha256,"Release history does not end at the latest build.");
            offeredVersions=history;
            // Only raised in memory here. The floor reaches disk when InstallRelease saves the
            // state.
            state.highestSequence=Math.Max(state.highestSequence,head.sequence); // retain rollback protection
            if(!String.IsNullOrEmpty(TargetRelease)) {
                var target=history.SingleOrDefault(r=>r.release==TargetRelease);
                Need(target!=null,"Selected version is no longer offered by the signed release channel. Check updates again.");
                if(target.manifestSha256!=head.manifestSha256) {
                    var envelope=Fetch("manifests/"+target.manifestSha256+".json",MaxDocument);
                    var manifest=Validate(envelope,target.manifestSha256);
                    Need(manifest.sequence==target.sequence && manifest.release==target.release,"Selected manifest does not match signed history.");
                    return new List<PlannedRelease>{new PlannedRelease{manifest=manifest,envelope=envelope,digest=target.manifestSha256}};
                }
            }
            return new List<PlannedRelease>{new PlannedRelease{manifest=final,envelope=headEnvelope,digest=head.manifestSha256}};
        }

        Manifest Previous(Installed state) {
            if(state.current==null) return null;
            // At runs outside the try, so a path that fails its checks still throws. Only reading
            // and validating the stored manifest is treated as recoverable.
            At("releases/"+state.current+"/.brirorel-release.json");
            try { return Local(state.current); }
            // Corrupt/tampered local files are an ordinary repairable condition.
            // Treat every local verification failure as incomplete resume state
            // so the current update can overwrite it atomically instead of
            // permanently wedging Install/Repair/Update.
            catch(IOException) { return null; } catch(ArgumentException) { return null; }
            catch(FormatException) { return null; }
            catch(CryptographicException) { return null; }
        }
        /// <summary>
        /// True when nothing is installed. False when the new release has no packs. Otherwise true
        /// when at least 70% of its compressed bytes are new chunks: with 1000 bytes required and
        /// 700 new, 700*10 &gt;= 1000*7 holds.
        /// </summary>
        static bool FreshContent(Manifest previous, Manifest latest) {
            if(previous==null) return true; if(latest.packs==null) return false;
            long required=latest.chunks.Values.Sum(c=>c.downloadBytes);
            long fresh=latest.chunks.Where(c=>!previous.chunks.ContainsKey(c.Key)).Sum(c=>c.Value.downloadBytes);
            return required>0 && fresh*10>=required*7;
        }
        /// <summary>
        /// Runs without Acquire, so it only reads local state. Previous returning null makes every
        /// chunk count as a download.
        /// </summary>
        public UpdateInfo CheckUpdates(bool includeHistory=false) {
            var state=State(); var previous=Previous(state);
            var chain=Plan(state);
            var updates=new List<PendingRelease>(); long total=0;
            var known=previous==null?new HashSet<string>():new HashSet<string>(previous.chunks.Keys);
            foreach(var release in chain) {
                var manifest=release.manifest;
                // Counts only chunks absent from the installed manifest. The known set then
                // becomes this release's chunks for the next step.
                long bytes=manifest.chunks.Where(c=>!known.Contains(c.Key)).Sum(c=>c.Value.downloadBytes);
                total+=bytes; known=new HashSet<string>(manifest.chunks.Keys);
                if(state.current!=release.digest) updates.Add(new PendingRelease{release=manifest.release,sequence=manifest.sequence,notes=manifest.releaseNotes??"No release notes were provided for this build.",downloadBytes=bytes});
            }
            var final=chain[chain.Count-1].manifest; bool fresh=FreshContent(previous,final);
            var notes=final.releaseNotes??"No release notes were provided for this build.";
            var history=new List<PendingRelease>();
            // With nothing installed, only the target build is listed. Otherwise each offered
            // build after the installed one up to the target is listed, newest first. Notes for
            // older builds are fetched only with includeHistory.
            foreach(var release in offeredVersions.Where(r=>r.sequence<=final.sequence && (previous==null?r.sequence==final.sequence:r.sequence>previous.sequence)).Reverse()) {
                string itemNotes;
                if(release.sequence==final.sequence) itemNotes=notes;
                else if(!includeHistory) continue; // keep ordinary checks to one small envelope
                else try {
                    var itemManifest=Validate(Fetch("manifests/" + release.manifestSha256 + ".json", MaxDocument), release.manifestSha256);
                    Need(itemManifest.sequence==release.sequence && itemManifest.release==release.release,"Release history mismatch.");
                    itemNotes=itemManifest.releaseNotes??"No release notes were provided for this build.";
                } catch(Exception exception) {
                    // Network, signature and format failures for one older build become a
                    // placeholder note. Any other exception, such as cancellation, still
                    // propagates.
                    if(!(exception is IOException || exception is WebException || exception is CryptographicException || exception is ArgumentException || exception is FormatException)) throw;
                    itemNotes="Release notes unavailable. Retry checking updates to load this patch.";
                }
                history.Add(new PendingRelease{release=release.release,sequence=release.sequence,notes=itemNotes});
            }
            return new UpdateInfo{installed=previous==null?null:previous.release,available=final.release,
                notes=notes,history=history.ToArray(),versions=offeredVersions,updates=updates.ToArray(),
                downloadBytes=total,installedBytes=final.files.Sum(f=>f.size),freshContent=fresh,
                updateAvailable=state.current!=null && state.current!=chain[chain.Count-1].digest};
        }
        /// <summary>
        /// Locks the folder and refuses to run while the game is open. It then plans the whole
        /// chain from signed data before installing each release in order, ensuring any required
        /// engine before that release's files.
        /// </summary>
        public Result Update() {
            Tick("Checking for updates…",0);
            Address("channels/"+config.channel+".json");
            Acquire(true); NotRunning();
            var state=State();
            // Resolve the entire chain and validate it before downloading or
            // modifying anything. Verify/Install then repeats only local checks.
            var chain=Plan(state);
            stepCount=chain.Count;
            for(stepIndex=0;stepIndex<stepCount;stepIndex++) {
                var release=chain[stepIndex];
                stepRelease=release.manifest.release;
                // Applies only inside an engine Updater created by EnsureEngine.
                if(RequiredEngine!=null) {
                    CheckEngineIdentity(release.manifest,RequiredEngine);
                    Need(release.digest==RequiredEngine.manifestSha256,"Engine manifest differs from the game's signed dependency.");
                }
                EnsureEngine(release.manifest.requiresEngine);
                InstallRelease(state,release.manifest,release.digest,release.envelope);
                Metrics.appliedReleases.Add(stepRelease);
            }
            stepCount=0; downloadSpeed(Metrics.downloadedBytes,0); Tick("Ready to play — "+Metrics.release,100);
            return Metrics;
        }
        /// <summary>
        /// Brings releases/{digest} to exactly the manifest and makes it current. An install that
        /// already verifies only rewrites its envelope. Otherwise files are rebuilt in staging from
        /// reusable installed files, installed chunks, cached chunks and downloads. Staging is then
        /// renamed into place, with a backup of any old copy, before the state record is saved.
        /// </summary>
        void InstallRelease(Installed state,Manifest m,string digest,byte[] envelope) {
            Metrics.release=m.release;
            string release=At("releases/"+digest); string staging=At("staging/"+digest); bool had=Directory.Exists(release);
            // Reinstalling the release that is already current disables the verification cache, so
            // a repair rehashes every file.
            bool allowCached=state.current!=digest;
            long expected=m.files.Sum(f=>f.size), chunkBytes=m.chunks.Values.Sum(c=>c.size);
            long checkedTarget=0;
            // The total covers one pass over the target files, if that folder exists, plus the
            // old-file check and the chunk scan. With 1000 bytes of files, 900 of chunks and an
            // existing folder, it is 2900.
            BeginVerification(expected+chunkBytes+(had?expected:0));
            Tick(ModDependencyUpdate && !ForceVerification?"Checking required game version…":"Verifying existing files…",0);
            // All stops at the first bad file. checkedTarget counts sizes up to and including that
            // file, and the next line advances past the rest so the percentage still reaches its
            // planned share.
            bool complete=had && m.files.All(f=>{checkedTarget+=f.size;return GoodFile(At("releases/"+digest+"/"+f.path),f,allowCached,true);});
            if(had) AdvanceVerification(expected-checkedTarget);
            if(!complete || ForceVerification) {
                if(ForceVerification) RemoveTree("staging/"+digest);
                var wholeFiles=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
                var needed=new HashSet<string>();
                var previous=Previous(state); var index=Index(state,previous);
                var previousFiles=previous==null?new Dictionary<string,Entry>():previous.files.ToDictionary(f=>f.path,StringComparer.OrdinalIgnoreCase);
                int checkedFiles=0;
                foreach(var file in m.files) {
                    Tick((ModDependencyUpdate && !ForceVerification?"Preparing required game changes (":"Preparing update: checking existing files (")+ (++checkedFiles)+" / "+m.files.Length+")",checkedFiles*100/m.files.Length);
                    // An unchanged file, same path, hash and size as in the current release, is
                    // copied or linked whole if it still verifies. If it fails, its chunks are not
                    // marked and will come from other copies, the cache or a download.
                    if(previousFiles.TryGetValue(file.path,out Entry old) && old.sha256==file.sha256 && old.size==file.size) {
                        string installed=At("releases/"+state.current+"/"+file.path);
                        if(ReuseInstalledDependencyFile(installed,file)) AdvanceVerification(file.size);
                        else if(!GoodFile(installed,file,allowCached,true)) continue;
                        wholeFiles[file.path]=installed; foreach(var id in file.chunks) needed.Add(id);
                    } else AdvanceVerification(file.size);
                }
                Tick("Checking reusable game content…",0); var missing=new HashSet<string>();
                // Each chunk is settled in order: covered by a reused whole file, readable from
                // the current install, already cached and valid, or else missing and queued for
                // download.
                foreach(var chunk in m.chunks) { cancel.ThrowIfCancellationRequested();
                    if(needed.Contains(chunk.Key)) {AdvanceVerification(chunk.Value.size);continue;}
                    LocalChunk local;
                    if(index.TryGetValue(chunk.Key,out local) && Reuse(local,chunk.Key,chunk.Value.size,false)!=null) {AdvanceVerification(chunk.Value.size);continue;}
                    index.Remove(chunk.Key);
                    string gzip=At("cache/"+chunk.Key+".gz");
                    if(File.Exists(gzip) && new FileInfo(gzip).Length==chunk.Value.downloadBytes && FileHash(gzip)==chunk.Value.compressedSha256) {AdvanceVerification(chunk.Value.size);continue;}
                    missing.Add(chunk.Key);AdvanceVerification(chunk.Value.size);
                }
                EndVerification();
                transferBytes=missing.Sum(id=>(long)m.chunks[id].downloadBytes);
                // The space estimate counts every file that will be written rather than
                // hard-linked, plus the download size, and requires 64 MiB of extra margin.
                long needSpace=m.files.Where(f=>!wholeFiles.ContainsKey(f.path)||!IsImmutableCookedAssetPath(f.path)).Sum(f=>f.size)+transferBytes;
                Need(new DriveInfo(Path.GetPathRoot(root)).AvailableFreeSpace>needSpace+67108864,"Not enough free space for changed files. Free some space and retry; the installed game is safe.");
                // Packs are tried first. The chunk workers then fetch any missing chunk still
                // absent from the cache and return at once for those the packs produced.
                TransferProgress("download",0); Tick("Downloading required content…",0); PreparePacks(m,missing);
                Workers(missing,DownloadWorkers,id=>EnsureChunk(id,m.chunks[id]));
                TransferProgress("download",100);TransferProgress("unpack",0);
                DirectoryAt("staging/"+digest);
                int unpacked=0,lastUnpackPercent=-1;
                // Rebuilds files with up to four workers, or fewer on machines with fewer
                // processors. A staging file that already verifies is left alone, so an
                // interrupted unpack resumes.
                Workers(m.files,Math.Max(1,Math.Min(4,Environment.ProcessorCount)),f=>{
                    cancel.ThrowIfCancellationRequested();
                    lock(progressGate){int i=++unpacked,percent=(i-1)*100/m.files.Length;if(percent!=lastUnpackPercent){lastUnpackPercent=percent;Tick("Applying update: "+i+" / "+m.files.Length+" files",percent);TransferProgress("unpack",percent);}}
                    var target=At("staging/"+digest+"/"+f.path);
                    if(GoodFile(target,f)) return;
                    Directory.CreateDirectory(Path.GetDirectoryName(target)); if(File.Exists(target))File.Delete(target);string source;
                    // An immutable asset is hard-linked to the installed copy when the link
                    // succeeds. Otherwise the file is copied and verified again, because the
                    // source could have changed since the check.
                    if(wholeFiles.TryGetValue(f.path,out source)) { if(IsImmutableCookedAssetPath(f.path) && CreateHardLink(target,source,IntPtr.Zero)) Interlocked.Add(ref Metrics.linkedBytes,f.size); else { File.Copy(source,target);Need(GoodFile(target,f),"A reused file changed. Retry the update.");Interlocked.Add(ref Metrics.copiedBytes,f.size); } Interlocked.Add(ref Metrics.reusedBytes,f.size); return; }
                    using(var stream=new FileStream(target,FileMode.Create,FileAccess.Write,FileShare.None)) {
                        foreach(var id in f.chunks) {
                            cancel.ThrowIfCancellationRequested();
                            byte[] data=null; LocalChunk local;
                            if(index.TryGetValue(id,out local)) data=Reuse(local,id,m.chunks[id].size);
                            // A chunk not reusable from the install must already be in the cache
                            // at this point, so download is false and an absent chunk fails.
                            if(data==null) data=ChunkBytes(id,m.chunks[id],false);
                            stream.Write(data,0,data.Length);
                        }
                        stream.Flush(true);
                    }
                    Need(GoodFile(target,f),"An installed file failed verification.");
                });
                // The verified envelope goes in last, so a staging folder that Local can read has
                // every file in place.
                WriteAtomic(At("staging/"+digest+"/.brirorel-release.json"),envelope);
                Tick("Activating verified release…",99);NotRunning();
                // Activation renames folders. A leftover repair backup means an earlier activation
                // crashed and Recover must run first. An existing release folder is moved aside
                // with a durable copy of the envelope, and restored if moving staging in fails.
                DirectoryAt("releases"); string backup=At("staging/repair-backup");
                Need(!Directory.Exists(backup),"An interrupted repair needs recovery. Restart the launcher.");
                if(Directory.Exists(release)) { WriteAtomic(At("staging/repair-manifest.json"),envelope); Directory.Move(release,backup); }
                try { Directory.Move(staging,release); }
                catch { if(Directory.Exists(backup)) Directory.Move(backup,release); throw; }
                if(Directory.Exists(backup)) RemoveTree("staging/repair-backup");
                if(File.Exists(At("staging/repair-manifest.json"))) File.Delete(At("staging/repair-manifest.json"));
            } else {
                EndVerification();
                // .brirorel-release.json begins with a dot, so ValidateName keeps it out of every file
                // list. It is rewritten here from the verified envelope.
                WriteAtomic(At("releases/"+digest+"/.brirorel-release.json"),envelope);
            }
            NotRunning();
            cancel.ThrowIfCancellationRequested(); DirectoryAt("userdata");
            // previous changes only when switching to a different digest, so repairing the current
            // release keeps the rollback target.
            if(state.current!=digest) { state.previous=state.current; state.current=digest; }
            // State is saved only after the release folder is in place. A failure before this
            // leaves current.json pointing at the old release.
            state.highestSequence=Math.Max(state.highestSequence,m.sequence); Save(state); TransferProgress("download",100);TransferProgress("unpack",100);
            // Cleanup failures are ignored because the new release is already active and recorded.
            try { Prune(state); } catch(IOException) {}
        }
        /// <summary>
        /// Only files under assets/ with one of these extensions qualify for hard links and cached
        /// verification. Extensions are compared in lowercase, so ".OGG" qualifies too.
        /// </summary>
        static bool IsImmutableCookedAssetPath(string path)
        {
            // Long-lived scene/startup files and direct media streams benefit
            // from filesystem sharing. Mod-editable scripts, schemas, maps and
            // mutable save/config files must stay on the copied/checked path.
            if(!path.StartsWith("assets/", StringComparison.OrdinalIgnoreCase)) return false;
            string extension = Path.GetExtension(path).ToLowerInvariant();
            return extension == ".dctex" || extension == ".dcmesh" ||
                   extension == ".dds" || extension == ".wav" || extension == ".ogg";
        }
        /// <summary>
        /// Finishes an activation that crashed between its two renames. The backup's envelope, from
        /// the durable record or the backup itself, is revalidated. The backup is moved back when
        /// that digest's folder is absent and discarded when the new folder is already in place.
        /// </summary>
        public void Recover() {
            Acquire(false);NotRunning();State();string backup=At("staging/repair-backup"),record=At("staging/repair-manifest.json");
            if(Directory.Exists(backup)) {
                // Normal failure restores in-process. This covers only a
                // process crash between the two activation renames. The durable
                // record distinguishes an update from a deliberate repair: a
                // failed update must not replace a previously installed build.
                byte[] bytes=ReadSmall(File.Exists(record)?record:At("staging/repair-backup/.brirorel-release.json"));
                string digest=Hash(bytes); Validate(bytes,digest);
                if(!Directory.Exists(At("releases/"+digest))) Directory.Move(backup,At("releases/"+digest));
                else RemoveTree("staging/repair-backup");
                if(File.Exists(record)) File.Delete(record);
            }
        }
        /// <summary>
        /// Requires an existing install and fails when current.json is missing, because Local
        /// rejects a null digest.
        /// </summary>
        public string Describe(){Acquire(false);var state=State();return Local(state.current).release;}
        /// <summary>
        /// Fully verifies the previous release before swapping current and previous, so a second
        /// Rollback returns to where it started. The game is checked again just before saving.
        /// </summary>
        public void Rollback() {
            Acquire(false);NotRunning();var state=State(); Need(state.previous!=null,"No previous release is available yet.");
            var previous=Local(state.previous); VerifyFiles(previous,state.previous);string old=state.current; state.current=state.previous;state.previous=old;NotRunning();Save(state);Tick("Ready to play — "+previous.release,100);
        }
        /// <summary>
        /// Without a mod id, no runtime may be given and the map, if any, must be a known project
        /// map. With a mod id, the installed package at the runtime path must have the same id and
        /// map.
        /// </summary>
        internal static void ValidateProjectLaunch(string map,string modId,string modRuntime) {
            if(modId==null) { Need(modRuntime==null,"Mod runtime requires a mod id."); Need(map==null || MachineProjects.Maps.Contains(map),"Unsupported project map."); return; }
            Need(MachineMods.ValidId(modId) && !String.IsNullOrEmpty(modRuntime),"Invalid mod launch.");
            var installed=MachineMods.Read(modRuntime);
            Need(installed.id==modId && installed.map==map,"Selected map or mod does not match its installed package.");
        }
        /// <summary>
        /// Verifies the executable, the game module and any requested mod before starting the game.
        /// With no mod and map "m", the arguments are "--mod=brirorel --map=m --deployment-screen".
        /// </summary>
        public Process Play(string map=null,string projectData=null,string modId=null,string modRuntime=null,string reportOwner=null) {
            Acquire(false); var state=State(); var manifest=Local(state.current);
            var entry=manifest.files.Single(f=>f.path=="BRIROREL.exe"); string executable=At("releases/"+state.current+"/BRIROREL.exe");
            Need(GoodFile(executable,entry),"The game executable is damaged. Use Install / Repair.");
            VerifyGameModule(manifest,Path.GetDirectoryName(executable));
            ValidateProjectLaunch(map,modId,modRuntime);
            string argument="--mod="+(modId ?? "brirorel")+(map==null?"":" --map="+map+" --deployment-screen");
            var start=new ProcessStartInfo{FileName=executable,Arguments=argument,WorkingDirectory=Path.GetDirectoryName(executable),UseShellExecute=false};
            PrepareEngineLaunch(start,manifest.requiresEngine);
            if(!String.IsNullOrEmpty(reportOwner)) start.EnvironmentVariables["MOD_MACHINE_REPORT_OWNER"]=reportOwner;
            if(projectData!=null) start.EnvironmentVariables["MOD_MACHINE_PROJECT_USERDATA"]=Path.GetFullPath(projectData);
            if(modRuntime!=null) start.EnvironmentVariables["MOD_MACHINE_RUNTIME_ROOT"]=Path.GetFullPath(modRuntime);
            return Process.Start(start);
        }
        public void InstallLauncher(string executable) { InstallLauncher(executable,Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)); }
        /// <summary>
        /// Copies the launcher into the install folder unless it already runs from there, then
        /// writes the icons, two batch scripts and the desktop integration. %~dp0 in each script
        /// expands to the script's own folder, so the scripts keep working from any current
        /// directory.
        /// </summary>
        internal void InstallLauncher(string executable,string desktop) {
            Acquire(false); string installed=At("BRIROREL Launcher.exe");
            if(!String.Equals(Path.GetFullPath(executable),installed,StringComparison.OrdinalIgnoreCase)) WriteAtomic(installed,File.ReadAllBytes(executable));
            foreach(var name in new[]{"brirorel-play.ico","brirorel-update.ico"})using(var resource=Assembly.GetExecutingAssembly().GetManifestResourceStream(name)){Need(resource!=null,"Installer icon resource is missing.");using(var output=new MemoryStream()){resource.CopyTo(output);WriteAtomic(At(name),output.ToArray());}}
            WriteAtomic(At("Play BRIROREL.cmd"),Encoding.ASCII.GetBytes("@echo off\r\nstart \"\" \"%~dp0BRIROREL Launcher.exe\" --play\r\n"));
            WriteAtomic(At("Update BRIROREL.cmd"),Encoding.ASCII.GetBytes("@echo off\r\nstart \"\" \"%~dp0BRIROREL Launcher.exe\" --update\r\n"));
            DesktopIntegration.Create(desktop,installed,root);
            Tick("Ready to play — Play BRIROREL and Update BRIROREL shortcuts are on your desktop.",100);
        }
        /// <summary>
        /// Releases the install lock. Calling it again does nothing.
        /// </summary>
        public void Dispose() {if(installLock!=null){installLock.Dispose();installLock=null;}}
        public Process OpenServer() {
            string release=PrepareServer(); string data=At("userdata/server.json");
            var start=new ProcessStartInfo{FileName=Path.Combine(release,"ModMachineServer.exe"),Arguments="--root "+Quote(release)+" --config "+Quote(data),WorkingDirectory=release,UseShellExecute=false};
            PrepareEngineLaunch(start,Local(State().current).requiresEngine);
            return Process.Start(start);
        }
        /// <summary>
        /// Verifies every server file and any engine before returning the release folder. The
        /// default server.json is copied into userdata only when none exists, so later edits there
        /// are kept.
        /// </summary>
        public string PrepareServer() {
            Need(config.product=="brirorel-server","This installation is not a server utility.");
            Acquire(false); NotRunning(); var state=State(); var manifest=Local(state.current); VerifyFiles(manifest,state.current);
            EnsureEngine(manifest.requiresEngine);
            string release=At("releases/"+state.current); DirectoryAt("userdata"); string data=At("userdata/server.json");
            if(!File.Exists(data)) WriteAtomic(data,File.ReadAllBytes(Path.Combine(release,"server.json")));
            return release;
        }
        public CloudMods CheckMods() {
            var catalog=Verify<CloudMods>(Fetch("channels/mods-"+config.channel+".json",MaxDocument));
            // The mod catalog is signed like releases, must name this channel and must not be
            // expired. Its expiry is parsed with DateTime.TryParse, which is more lenient than the
            // channel head's fixed format.
            DateTime expiry; Need(catalog!=null && catalog.schemaVersion==1 && catalog.product=="mod-machine-mods" && catalog.channel==config.channel && DateTime.TryParse(catalog.expiresUtc,CultureInfo.InvariantCulture,DateTimeStyles.AssumeUniversal|DateTimeStyles.AdjustToUniversal,out expiry) && expiry>DateTime.UtcNow,"The mod catalog is invalid or expired.");
            Need(catalog.mods!=null && catalog.mods.Length<=100,"Invalid mod catalog.");
            var ids=new HashSet<string>(); Version ignored;
            foreach(var mod in catalog.mods) {
                Need(mod!=null && MachineMods.ValidId(mod.id) && ids.Add(mod.id) && Version.TryParse(mod.version,out ignored) && HashName(mod.sha256) && mod.size>0 && mod.size<=MaxModPackage && MachineMods.ValidBuildRange(mod.minimumBuild,mod.maximumBuild) && !String.IsNullOrWhiteSpace(mod.name) && mod.name.Length<=48 && (mod.description??"").Length<=2000 && (mod.publisher??"").Length<=64 && (mod.publisherType==null || mod.publisherType=="official" || mod.publisherType=="community"),"Invalid mod release.");
                // These listed ids are marked official when the catalog leaves publisherType
                // unset. That fills in the value after the signature check without changing the
                // signed catalog file.
                if(mod.publisherType==null && new[]{"blank","buggyracer","brirorel-planes","brirorel-mod-example"}.Contains(mod.id)) mod.publisherType="official";
            }
            return catalog;
        }
        /// <summary>
        /// Installs one catalog mod after checking access and build compatibility. The package is
        /// fetched, its size and hash are matched against the signed catalog, and it is written to
        /// a uniquely named temporary archive that is deleted whether or not installation succeeds.
        /// </summary>
        public string InstallCloudMod(string id,string library,string runtime,string[] parents,Func<string,bool> owns,bool repair=false) {
            Need(owns("brirorel"),"BRIROREL access is required to install this mod.");
            var mod=CheckMods().mods.Single(x=>x.id==id);
            int gameBuild=MachineMods.GameBuild(runtime);
            Need(MachineMods.SupportsBuild(gameBuild,mod.minimumBuild,mod.maximumBuild),"Update BRIROREL to "+MachineMods.BuildRange(mod.minimumBuild,mod.maximumBuild)+" first.");
            MachineMods.Inside(library,id);Tick("Downloading "+mod.name+"…",0);
            var bytes=Fetch("packs/"+mod.sha256+".bin",MaxModPackage);Tick("Verifying mod download…",100);
            Need(bytes.LongLength==mod.size && Hash(bytes)==mod.sha256,"Mod download integrity check failed.");
            cancel.ThrowIfCancellationRequested();
            string archive=MachineMods.Inside(library,".download-"+Guid.NewGuid().ToString("N")+".mmmod.zip");
            Directory.CreateDirectory(library);
            try { File.WriteAllBytes(archive,bytes);Tick("Download complete · unpacking mod…",100);return MachineMods.InstallArchive(archive,library,runtime,parents,owns,true,mod.id,mod.version,repair); }
            finally { if(File.Exists(archive)) File.Delete(archive); }
        }

public static Version LauncherVersion { get { return Assembly.GetExecutingAssembly().GetName().Version; } }
/// <summary>
/// Launcher listings must be signed, match this channel and not be expired. Their version must have
/// four parts, because Version.Revision is -1 when fewer are given.
/// </summary>
LauncherRelease ValidateLauncher(byte[] envelope) {
    var release = Verify<LauncherRelease>(envelope);
    Need(release != null && release.schemaVersion == 1 &&
         release.product == "brirorel-launcher" &&
         release.channel == config.channel, "Unsupported updater release.");
    Version version;
    DateTime expiry;
    Need(Version.TryParse(release.version, out version) &&
         version.Revision >= 0 && HashName(release.sha256) &&
         release.size > 0 && release.size <= MaxDocument &&
         DateTime.TryParse(release.expiresUtc, CultureInfo.InvariantCulture,
             DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
             out expiry) && expiry > DateTime.UtcNow,
         "The updater release listing is invalid or expired. Try again later.");
    Need(release.notes == null || release.notes.Length <= 24000,
         "Updater release notes are too long.");
    return release;
}
/// <summary>
/// Release notes of one release listed in the channel head, read from its signed manifest the same
/// way CheckUpdates reads the history.
/// </summary>
public string ReleaseNotes(ReleaseRef release) {
    var manifest=Validate(Fetch("manifests/" + release.manifestSha256 + ".json", MaxDocument), release.manifestSha256);
    Need(manifest.sequence==release.sequence && manifest.release==release.release,"Release history mismatch.");
    return manifest.releaseNotes??"No release notes were provided for this build.";
}
/// <summary>
/// Returns the signed listing only when it names a version newer than the running assembly,
/// otherwise null.
/// </summary>
public LauncherRelease CheckLauncher() {
    var head = ValidateLauncher(Fetch("channels/launcher-" + config.channel + ".json", MaxDocument));
    return new Version(head.version) > LauncherVersion ? head : null;
}
/// <summary>
/// Downloads the setup executable named by the signed listing and checks its size and hash. It is
/// stored under cache/{sha256} next to the listing envelope, which ReplaceLauncher later
/// revalidates, and its assembly version must match the listing.
/// </summary>
public string DownloadLauncher(string cache) {
    var envelope = Fetch("channels/launcher-" + config.channel + ".json", MaxDocument);
    var head = ValidateLauncher(envelope);
    Need(new Version(head.version) > LauncherVersion,
        "The updater is already current. Check updates again.");
    Tick("Downloading updater " + head.version + "…", 0);
    var bytes = Fetch("downloads/BRIROREL-Setup.exe", MaxDocument);
    Need(bytes.LongLength == head.size && Hash(bytes) == head.sha256,
        "Updater download integrity check failed. Your existing updater is unchanged.");
    string directory = Path.Combine(Path.GetFullPath(cache), head.sha256);
    NoLinks(directory); Directory.CreateDirectory(directory);
    string executable = Path.Combine(directory, "BRIROREL-Updater.exe");
    WriteAtomic(executable, bytes); WriteAtomic(Path.Combine(directory, "release.json"), envelope);
    Need(AssemblyName.GetAssemblyName(executable).Version == new Version(head.version),
        "Updater executable version does not match its signed listing.");
    cancel.ThrowIfCancellationRequested(); return executable;
}
/// <summary>
/// Wraps a path in double quotes and doubles any trailing backslashes so they do not escape the
/// closing quote: C:\dir\ becomes "C:\dir\\". Paths containing a quote are refused.
/// </summary>
internal static string Quote(string value) {
    // Windows Process arguments follow CommandLineToArgvW rules: only
    // backslashes before an embedded quote must be doubled.
    if (value.IndexOf('"') >= 0) throw new IOException("Invalid updater path.");
    return "\"" + value + new string('\\', value.Length - value.TrimEnd('\\').Length) + "\"";
}
/// <summary>
/// Starts the staged executable with this process's id and start time, the target and install
/// paths, and the target's current hash. ReplaceLauncher uses the id and time to wait for this
/// process, and the hash to detect a target changed in the meantime.
/// </summary>
public void StartLauncherReplacement(string staged, string target,
                                      string installDirectory) {
    cancel.ThrowIfCancellationRequested();
    using (var current = Process.GetCurrentProcess()) {
        string arguments = "--replace-updater " + current.Id + " " +
            current.StartTime.ToUniversalTime().Ticks + " " + Quote(Path.GetFullPath(target)) +
            " " + Quote(Path.GetFullPath(installDirectory)) +
            " " + FileHash(target);
        Process.Start(new ProcessStartInfo(staged, arguments) {
            UseShellExecute = false, CreateNoWindow = true });
    }
}
/// <summary>
/// Replaces the installed launcher with a verified staged copy. It waits for the old process to
/// exit, checks that the target is unchanged and older, swaps the files through a backup, verifies
/// the result and then calls restart. On failure after the swap the backup is put back.
/// </summary>
internal void ReplaceLauncher(string source,string target,string expectedOldHash,
                              int parentId,long parentStart,Action<string> restart) {
    source=Path.GetFullPath(source); target=Path.GetFullPath(target);
    NoLinks(source); NoLinks(target);
    Need(!String.Equals(source,target,StringComparison.OrdinalIgnoreCase) && HashName(expectedOldHash),
        "Invalid updater replacement request.");
    // The staged file is checked against the signed listing saved beside it. Its hash, length and
    // assembly version must all match.
    var release=ValidateLauncher(ReadSmall(Path.Combine(Path.GetDirectoryName(source),"release.json")));
    Need(FileHash(source)==release.sha256 && new FileInfo(source).Length==release.size &&
        AssemblyName.GetAssemblyName(source).Version==new Version(release.version),
        "The staged updater failed verification.");
    try {
        using(var parent=Process.GetProcessById(parentId)) {
            var start=parent.StartTime;
            // Mono on Linux reads a start time against a boot time that moves by milliseconds
            // from one process to the next, so there it matches within a second; and its
            // WaitForExit gives up at once on a process it did not start, so there the exit is polled.
            bool unix=Environment.OSVersion.Platform==PlatformID.Unix;
            // On Windows the start time must match exactly. On Unix a difference of up to one
            // second is accepted.
            Need(Math.Abs(start.ToUniversalTime().Ticks-parentStart)<=(unix?TimeSpan.TicksPerSecond:0), "The updater process changed. Please retry.");
            Need(unix?SpinWait.SpinUntil(()=>parent.HasExited,30000):parent.WaitForExit(30000), "The old updater is still open. Close it and retry.");
        }
    } catch(ArgumentException) {}
    NoLinks(source); NoLinks(target);
    Need(FileHash(target)==expectedOldHash && AssemblyName.GetAssemblyName(target).Version<new Version(release.version),
        "The installed updater changed or is already newer. No replacement was made.");
    string copy=target+".new", backup=target+".previous"; NoLinks(copy); NoLinks(backup);
    File.Copy(source,copy,true);bool replaced=false;
    try {
        Need(FileHash(copy)==release.sha256,"The staged updater changed before replacement.");
        for(int attempt=0;;attempt++) {
            // File.Replace is retried up to 31 times, 100 ms apart, while the old executable may
            // still be held open.
            try { File.Replace(copy,target,backup); replaced=true; break; }
            catch(IOException) { if(attempt>=30) throw;Thread.Sleep(100); }
        }
        Need(FileHash(target)==release.sha256,"The replaced updater failed verification.");
        restart(target);
    } catch {
        // Restores the backup only when the swap happened, then rethrows. The finally below
        // removes the .new copy in every case.
        if(replaced && File.Exists(backup)) File.Replace(backup,target,null); throw;
    } finally { if(File.Exists(copy)) File.Delete(copy); }
}
    }
}
