using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Microsoft.VisualBasic.FileIO;

namespace BRIROREL.Distribution
{
    internal static class MachineTelemetry
    {
        private static readonly object gate = new object();
        private static readonly string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ModMachine", "telemetry");

        public static void Report(MachineAccount account, string email, string method, object payload)
        {
            lock (gate)
            {
                try
                {
                    Directory.CreateDirectory(folder);
                    string path = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".json");
                    File.WriteAllText(path, new JavaScriptSerializer().Serialize(new Pending { email = email, method = method, payload = payload }));
                    Flush(account);
                }
                catch { }
            }
        }

        public static void Flush(MachineAccount account)
        {
            lock (gate)
            {
                try
                {
                    if (!account.SignedIn || !Directory.Exists(folder)) return;
                    // A file that cannot be read or sent stays queued and the others are still sent.
                    foreach (string path in Directory.GetFiles(folder, "*.json").OrderBy(File.GetCreationTimeUtc).Take(100))
                    {
                        try
                        {
                            Pending pending = new JavaScriptSerializer().Deserialize<Pending>(File.ReadAllText(path));
                            if (pending.email != account.Email) continue;
                            account.Rpc(pending.method, pending.payload);
                            File.Delete(path);
                        }
                        catch { }
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Queues an update event (the product's name and what happened) for the signed-in email
        /// and sends the queue off the calling thread. Nothing is queued while signed out,
        /// because queued items are sent only for the email they were made for.
        /// </summary>
        public static void Update(MachineAccount account, string name, string status)
        {
            if (!account.SignedIn) return;
            string email = account.Email;
            Task.Run(() => Report(account, email, "mm_report_update", new { p_name = name, p_status = status }));
        }

        public static double[] Summarize(string directory, DateTime started, DateTime ended)
        {
            double frames = 0, weighted = 0;
            if (!Directory.Exists(directory)) return new[] { frames, weighted };
            foreach (string path in Directory.GetFiles(directory, "session-*.csv"))
            {
                long stamp;
                if (!long.TryParse(Path.GetFileNameWithoutExtension(path).Substring(8), out stamp)) continue;
                DateTime sessionStart = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(stamp);
                if (sessionStart < started || sessionStart > ended) continue;
                using (TextFieldParser csv = new TextFieldParser(path))
                {
                    csv.SetDelimiters(",");
                    csv.HasFieldsEnclosedInQuotes = true;
                    csv.CommentTokens = new[] { "#" };
                    string[] headers = csv.ReadFields();
                    if (headers == null) continue;
                    int kind = Array.IndexOf(headers, "kind"), playing = Array.IndexOf(headers, "playing"), focused = Array.IndexOf(headers, "focused"), samples = Array.IndexOf(headers, "samples"), wall = Array.IndexOf(headers, "wall_ms");
                    if (new[] { kind, playing, focused, samples, wall }.Any(i => i < 0)) continue;
                    while (!csv.EndOfData)
                    {
                        string[] fields = csv.ReadFields();
                        if (fields == null || fields.Length != headers.Length || fields[kind] != "mean") continue;
                        double play, focus, count, ms;
                        if (!double.TryParse(fields[playing], NumberStyles.Float, CultureInfo.InvariantCulture, out play) || play != 1) continue;
                        if (!double.TryParse(fields[focused], NumberStyles.Float, CultureInfo.InvariantCulture, out focus) || focus != 1) continue;
                        if (!double.TryParse(fields[samples], NumberStyles.Float, CultureInfo.InvariantCulture, out count) || count <= 0) continue;
                        if (!double.TryParse(fields[wall], NumberStyles.Float, CultureInfo.InvariantCulture, out ms) || ms <= 0 || double.IsInfinity(ms) || double.IsNaN(ms)) continue;
                        frames += count;
                        weighted += count * ms;
                    }
                }
            }
            return new[] { frames, weighted };
        }

        public static long? CareerPoints(string path)
        {
            try
            {
                if (!File.Exists(path)) return 0;
                if (new FileInfo(path).Length > 16384) return null;
                var document = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(path));
                object schema, raw;
                if (!document.TryGetValue("schema", out schema) || !object.Equals(schema, 1) || !document.TryGetValue("xp", out raw) ||
                    !(raw is int || raw is long || raw is decimal)) return null;
                decimal value = Convert.ToDecimal(raw);
                return value >= 0 && value <= 1000000000 && decimal.Truncate(value) == value ? (long?)value : null;
            }
            catch { return null; }
        }

        public static long? EarnedPoints(long? before, long? after)
        {
            return before.HasValue && after.HasValue && after.Value >= before.Value ? after - before : null;
        }

        public static string ReportImage(string path)
        {
            using (Image original = Image.FromFile(path))
            {
                if (original.Width > 8192 || original.Height > 8192) throw new IOException("Screenshot too large.");
                double scale = Math.Min(1.0, 960.0 / original.Width);
                using (Bitmap bitmap = new Bitmap(Math.Max(1, (int)(original.Width * scale)), Math.Max(1, (int)(original.Height * scale))))
                {
                    using (Graphics graphics = Graphics.FromImage(bitmap)) graphics.DrawImage(original, 0, 0, bitmap.Width, bitmap.Height);
                    using (MemoryStream stream = new MemoryStream())
                    {
                        ImageCodecInfo jpeg = ImageCodecInfo.GetImageEncoders().First(codec => codec.MimeType == "image/jpeg");
                        using (EncoderParameters quality = new EncoderParameters(1))
                        {
                            quality.Param[0] = new EncoderParameter(Encoder.Quality, 55L);
                            bitmap.Save(stream, jpeg, quality);
                        }
                        string encoded = Convert.ToBase64String(stream.ToArray());
                        if (encoded.Length > 600000) throw new IOException("Screenshot too large.");
                        return encoded;
                    }
                }
            }
        }

        private static void SubmitReports(MachineAccount account, string email, string userdata, string activeMod)
        {
            if (!account.SignedIn || account.Email != email) return;
            string root = Path.Combine(userdata, "mods", activeMod, "gameplay-notes");
            if (!Directory.Exists(root)) return;
            JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = 1048576 };
            foreach (string folder in Directory.GetDirectories(root).OrderBy(x => x).Take(5000))
            {
                try
                {
                    string notePath = Path.Combine(folder, "note.json");
                    if (!File.Exists(notePath) || new FileInfo(notePath).Length > 131072) continue;
                    var note = serializer.Deserialize<Dictionary<string, object>>(File.ReadAllText(notePath));
                    object owner, requested;
                    if (!note.TryGetValue("reportOwner", out owner) || !string.Equals(Convert.ToString(owner), email, StringComparison.OrdinalIgnoreCase) ||
                        !note.TryGetValue("submitRequested", out requested) || !Convert.ToBoolean(requested)) continue;
                    string marker = Path.Combine(folder, "submission.json");
                    if (File.Exists(marker))
                    {
                        try
                        {
                            var attempt = serializer.Deserialize<Dictionary<string, object>>(File.ReadAllText(marker));
                            object status;
                            if (attempt.TryGetValue("status", out status) && Convert.ToString(status) == "submitted") continue;
                            if (File.GetLastWriteTimeUtc(marker) > DateTime.UtcNow.AddMinutes(-1)) continue;
                        }
                        catch { }
                    }
                    try
                    {
                        if (!account.SignedIn || account.Email != email) return;
                        Dictionary<string, object> context = new Dictionary<string, object>();
                        foreach (string key in new[] { "target", "targetLabel", "hitPosition", "camera", "player", "simulationTime", "battleId" }) if (note.ContainsKey(key)) context[key] = note[key];
                        if (serializer.Serialize(context).Length > 50000) context = new Dictionary<string, object> { { "targetLabel", note.ContainsKey("targetLabel") ? note["targetLabel"] : "" } };
                        string reportId = account.RpcAs(email, "mm_submit_player_report", new
                        {
                            p_client_id = Path.GetFileName(folder),
                            p_game = "brirorel",
                            p_mod = activeMod,
                            p_kind = note.ContainsKey("reportKind") ? note["reportKind"] : "bug",
                            p_body = note["text"],
                            p_build = note["build"],
                            p_map = note["map"],
                            p_context = context,
                            p_screenshot = ReportImage(Path.Combine(folder, "screenshot.png"))
                        });
                        File.WriteAllText(marker, serializer.Serialize(new { status = "submitted", id = reportId.Trim().Trim('"'), at = DateTime.UtcNow.ToString("o") }));
                    }
                    catch { File.WriteAllText(marker, serializer.Serialize(new { status = "queued", message = "Submission unavailable; Mod Machine will retry while signed in.", at = DateTime.UtcNow.ToString("o") })); }
                }
                catch { }
            }
        }

        private static readonly object careerGate = new object();
        private static readonly Dictionary<string, DateTime> careerPoll = new Dictionary<string, DateTime>();
        private static void WriteCareer(string path, string content)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path + ".tmp", content);
            if (File.Exists(path)) File.Replace(path + ".tmp", path, null);
            else File.Move(path + ".tmp", path);
        }

        public static void SyncCareer(MachineAccount account, string userdata, string mod)
        {
            lock (careerGate)
            {
                try
                {
                    if (!account.SignedIn || string.IsNullOrEmpty(account.UserId)) return;
                    string email = account.Email, userId = account.UserId, key = userId + "/" + userdata + "/" + mod;
                    DateTime last;
                    if (careerPoll.TryGetValue(key, out last) && (DateTime.UtcNow - last).TotalSeconds < 10) return;
                    careerPoll[key] = DateTime.UtcNow;
                    string root = Path.Combine(userdata, "mods", mod, "career");
                    string cloud = Path.Combine(root, "cloud", userId);
                    JavaScriptSerializer serializer = new JavaScriptSerializer();
                    string queueFolder = Path.Combine(root, "queue");
                    if (Directory.Exists(queueFolder)) foreach (string path in Directory.GetFiles(queueFolder, "*.json").OrderBy(File.GetLastWriteTimeUtc).Reverse().Take(200))
                    {
                        try
                        {
                            if (new FileInfo(path).Length > 16384) continue;
                            Dictionary<string, object> pending = serializer.Deserialize<Dictionary<string, object>>(File.ReadAllText(path));
                            if (!pending.ContainsKey("owner") || !string.Equals(Convert.ToString(pending["owner"]), userId, StringComparison.OrdinalIgnoreCase)) continue;
                            string mode = Convert.ToString(pending["mode"]);
                            if (mode != "sp" && mode != "mp") continue;
                            string sentMarker = path + ".sent", earnedValue = Convert.ToString(pending["xp"], CultureInfo.InvariantCulture);
                            if (File.Exists(sentMarker) && File.ReadAllText(sentMarker) == earnedValue) continue;
                            string reply = account.RpcAs(email, "mm_sync_career", new
                            {
                                p_game = "brirorel",
                                p_mod = mod,
                                p_mode = mode,
                                p_source = pending["source"],
                                p_xp = pending["xp"],
                                p_skills = pending["skills"],
                                p_actions = pending["actions"]
                            });
                            WriteCareer(Path.Combine(cloud, mode + ".json"), reply);
                            File.WriteAllText(sentMarker, earnedValue);
                        }
                        catch { }
                    }
                    foreach (string mode in new[] { "sp", "mp" }) try
                    {
                        WriteCareer(Path.Combine(cloud, mode + ".json"), account.RpcAs(email, "mm_my_career", new { p_game = "brirorel", p_mod = mod, p_mode = mode }));
                    }
                    catch { }
                }
                catch { }
            }
        }

        public static void Profile(MachineAccount account, int pid, string userdata, bool interactive = false)
        {
            try
            {
                string folder = Path.Combine(userdata, "mod-machine", "game-sessions");
                Directory.CreateDirectory(folder);
                string path = Path.Combine(folder, pid + (interactive ? "-interactive" : "") + ".json");
                File.WriteAllText(path + ".tmp", new JavaScriptSerializer().Serialize(new { email = account.SignedIn ? account.Email : "", userId = account.SignedIn ? account.UserId : "", signedIn = account.SignedIn, updated = DateTimeOffset.UtcNow.ToUnixTimeSeconds() }));
                if (File.Exists(path)) File.Replace(path + ".tmp", path, null);
                else File.Move(path + ".tmp", path);
            }
            catch { }
        }

        public static void Connect(MachineAccount account, int pid, string userdata, string mod)
        {
            Task.Run(() =>
            {
                try
                {
                    using (Process game = Process.GetProcessById(pid))
                    {
                        SyncCareer(account, userdata, mod);
                        using (var timer = new Timer(_ => Profile(account, pid, userdata, true), null, 0, 2000))
                        {
                            do
                            {
                                if (account.SignedIn)
                                {
                                    SubmitReports(account, account.Email, userdata, mod);
                                    SyncCareer(account, userdata, mod);
                                }
                            }
                            while (!game.WaitForExit(2000));
                        }
                        if (account.SignedIn)
                        {
                            SubmitReports(account, account.Email, userdata, mod);
                            lock (careerGate) careerPoll.Clear();
                            SyncCareer(account, userdata, mod);
                        }
                    }
                }
                catch { }
            });
        }

        public static void Watch(MachineAccount account, Process process, string version, string userdata, DateTime started, string activeMod = "brirorel")
        {
            try { started = process.StartTime.ToUniversalTime(); } catch { }
            string email = account.Email, run = Guid.NewGuid().ToString();
            Task.Run(() =>
            {
                SyncCareer(account, userdata, activeMod);
                int gamePid = process.Id;
                using (var profileTimer = new Timer(_ => Profile(account, gamePid, userdata), null, 0, 2000))
                {
                Report(account, email, "mm_report_game_run", new
                {
                    p_run = run,
                    p_game = "brirorel",
                    p_version = version,
                    p_seconds = (int?)null,
                    p_frames = (long?)null,
                    p_frame_ms = (double?)null,
                    p_outcome = "started"
                });
                try
                {
                    while (!process.WaitForExit(2000))
                    {
                        SubmitReports(account, email, userdata, activeMod);
                        SyncCareer(account, userdata, activeMod);
                    }
                    SubmitReports(account, email, userdata, activeMod);
                    lock (careerGate) careerPoll.Clear();
                    SyncCareer(account, userdata, activeMod);
                    DateTime ended = process.ExitTime.ToUniversalTime();
                    double[] summary = null;
                    try { summary = Summarize(Path.Combine(userdata, "mods", activeMod, "performance"), started, ended); }
                    catch { }
                    Report(account, email, "mm_report_game_run", new
                    {
                        p_run = run,
                        p_game = "brirorel",
                        p_version = version,
                        p_seconds = (int)Math.Min(604800, Math.Max(0, (ended - started).TotalSeconds)),
                        p_frames = summary == null ? (long?)null : (long)summary[0],
                        p_frame_ms = summary == null ? (double?)null : summary[1],
                        p_outcome = process.ExitCode == 0 ? "exited" : "failed"
                    });
                }
                catch { }
                finally
                {
                    process.Dispose();
                }
                }
            });
        }

        private sealed class Pending
        {
            public string email;
            public string method;
            public object payload;
        }
    }

    public static class BlankTemplate
    {
        public const string Settings = "{\r\n  \"schemaVersion\": 1,\r\n  \"module\": \"blank-v1\",\r\n  \"world\": {\r\n    \"halfExtent\": 256,\r\n    \"groundColor\": [\r\n      0.36,\r\n      0.39,\r\n      0.4\r\n    ]\r\n  },\r\n  \"sphere\": {\r\n    \"radius\": 1,\r\n    \"acceleration\": 24,\r\n    \"maxSpeed\": 12,\r\n    \"drag\": 3,\r\n    \"color\": [\r\n      0.18,\r\n      0.55,\r\n      0.85\r\n    ]\r\n  },\r\n  \"camera\": {\r\n    \"distance\": 8,\r\n    \"height\": 2.4\r\n  }\r\n}\r\n";

        public const string AgentNotes = "# blank — agent handoff\r\n\r\nThis is a clean starting template using the parent engine's compiled blank-v1 module.\r\nRead mod-package.json. Edit overrides/definitions/Gameplay/Blank.json: world plane\r\nsize/color, rolling sphere radius/acceleration/speed/drag/color and chase camera.\r\nThe live view has only ground, sky and spheres. Preserve that minimal baseline until\r\nthe user asks you to build a game. No combat, inventory, HUD or BRIROREL world is loaded.\r\n\r\nPlay via Mod Machine / Library / User Created. WASD or arrows roll, mouse orbits,\r\nEscape pauses. Host/Join uses TCP 27970, up to 16 players, host-authoritative physics.\r\nJoining peers must use the same mod ID and exact settings. Stop/relaunch to reload.\r\nInternet hosting needs a reachable port; no relay or matchmaking is included.\r\n\r\nKeep this mod's ID stable. Preserve userdata and exclude it from exports. Do not edit\r\nthe installed parent or copy engine binaries/assets/caches/credentials into this mod.\r\nOnly authored JSON/data can be published; native changes require an engine rebuild.\r\nNo scripting engine or arbitrary executable plugin API is promised. The engine source\r\nmods/blank/runtime owns physics, networking, input, UI and camera. See its AGENTS.md\r\nand tests when extending native behavior. The BRIROREL combat map editor is not used by\r\nthis template; start by editing its small JSON document and native source as needed.\r\nDo not publish, push Git or submit Perforce without an explicit user request.\r\n";
    }
}
