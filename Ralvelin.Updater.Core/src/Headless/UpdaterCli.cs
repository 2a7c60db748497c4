/*
 * Runs the updater without a user interface and writes each outcome as a key=value line to the
 * report writer. It returns 0 when every attempted step succeeded and 1 otherwise. The steps run
 * in a fixed order: optional self-update staging, locating the game, the release check, then
 * install and verification unless check-only, then an optional support upload. Expected exception
 * types are reported and clear the ok flag without stopping the steps that follow.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using RalveLin.Releases.Model;
using Ralvelin.Updater.Core.Game;
using Ralvelin.Updater.Core.Install;
using Ralvelin.Updater.Core.IO;
using Ralvelin.Updater.Core.Net;
using Ralvelin.Updater.Core.Objects;
using Ralvelin.Updater.Core.Planning;
using Ralvelin.Updater.Core.SelfUpdate;

namespace Ralvelin.Updater.Core.Headless {
    public sealed class HeadlessOptions { public bool CheckOnly { get; set; } public bool SelfUpdate { get; set; } public bool SendSupport { get; set; } }
    public static class HeadlessRunner {
        public static async Task<int> RunAsync(UpdaterService svc, HeadlessOptions o, TextWriter report, CancellationToken ct) {
            bool ok = true;
            KV("appVersion", svc.Config.AppVersion); KV("pendingSelfUpdate", svc.SelfUpdate.Pending?.Version ?? "none");
            // Only the listed exception types are caught; any other exception leaves RunAsync. A
            // failed self-update still lets the game check run.
            if (o.SelfUpdate) { try { var off = await svc.SelfUpdate.CheckAsync(svc.State.Channel, svc.State.SkippedUpdaterVersion, ct).ConfigureAwait(false); if (off == null) KV("selfUpdate", "none"); else { var pend = await svc.SelfUpdate.DownloadAsync(off, null, ct).ConfigureAwait(false); KV("selfUpdate", "staged " + pend.Version); KV("selfUpdateSha256", pend.Sha256); KV("selfUpdateReleaseKeySigned", off.ReleaseKeySigned); } } catch (Exception ex) when (ex is SelfUpdateException || ex is HttpFetchException || ex is IOException || ex is System.Net.Http.HttpRequestException) { ok = false; KV("selfUpdate", "error " + ex.Message); } }
            // LocateGame must run before CheckAsync reads svc.Game. A missing game returns 1 at
            // once, so no support log is sent.
            svc.LocateGame(); KV("game", svc.Game?.Root ?? "not found"); if (svc.Game == null) { KV("result", "FAIL"); return 1; }
            var r = await svc.CheckAsync(ct: ct).ConfigureAwait(false);
            // Newlines become spaces so a multi-line error stays on a single key=value line.
            if (r.Error != null) { KV("check", "error " + r.Error.Replace('\n', ' ')); ok = false; }
            else {
                // Actions from every module are flattened so the add, replace and remove counts
                // cover the whole plan.
                var acts = r.Plan.Modules.SelectMany(m => m.Actions).ToList();
                // When Error is null, Manifest is assumed present. A null signature message is
                // written as an empty value.
                KV("check", "ok"); KV("release", r.Manifest!.ReleaseId); KV("signature", r.Signature?.Message);
                KV("planAdd", acts.Count(a => a.Kind == FileActionKind.Add)); KV("planReplace", acts.Count(a => a.Kind == FileActionKind.Replace));
                KV("planRemove", acts.Count(a => a.Kind == FileActionKind.Remove)); KV("planDownloadBytes", r.Plan.DownloadBytes);
                KV("planDownloadObjects", r.Plan.Downloads.Count); KV("planReusedLocalBytes", r.Plan.ReusedLocalBytes);
                KV("planCoreSlot", r.Plan.NeedsCoreSlot);
                foreach (var iss in r.Plan.Issues) KV("issue", iss.Severity + " " + iss.Text);
                // Installing needs both CheckOnly off and pending changes. A blocked plan fails
                // without installing. With CheckOnly set and changes pending, the output is
                // "skipped (check only)" and ok is unchanged.
                if (!o.CheckOnly && r.Plan.HasChanges) { if (r.Plan.IsBlocked) { KV("install", "blocked"); ok = false; } else try { await svc.InstallAsync(r.Plan, ct: ct).ConfigureAwait(false); KV("install", "ok"); } catch (Exception ex) when (ex is InstallException || ex is IOException || ex is UnauthorizedAccessException || ex is HttpFetchException) { KV("install", "error " + ex.Message); ok = false; } } else KV("install", r.Plan.HasChanges ? "skipped (check only)" : "nothing to do");
                KV("installed", svc.State.InstalledReleaseId ?? "none");
                // Verification also runs after a failed install or when there was nothing to do,
                // and an unhealthy result alone turns the result to FAIL.
                if (!o.CheckOnly) { var v = await svc.VerifyAsync(ct: ct).ConfigureAwait(false); KV("verifyHealthy", v.Healthy); KV("verifyChecked", v.Checked); KV("verifyExtra", v.Extra.Count); if (!v.Healthy) ok = false; }
            }
            // This step also runs after a failed check. The log size is counted in UTF-8 bytes,
            // not characters.
            if (o.SendSupport) { try { var log = svc.BuildSupportLog(); var code = await svc.SendSupportAsync(log, ct).ConfigureAwait(false); KV("supportCode", code.Code); KV("supportExpiresAt", code.ExpiresAt); KV("supportLogBytes", Encoding.UTF8.GetByteCount(log)); } catch (Exception ex) when (ex is HttpFetchException || ex is System.Net.Http.HttpRequestException || ex is FormatException) { KV("supportCode", "error " + ex.Message); ok = false; } }
            KV("result", ok ? "PASS" : "FAIL"); return ok ? 0 : 1;
            // Invariant culture keeps numbers, dates and booleans formatted the same on every
            // machine locale.
            void KV(string k, object? v) => report.WriteLine(k + "=" + Convert.ToString(v, CultureInfo.InvariantCulture));
        }
    }
}
