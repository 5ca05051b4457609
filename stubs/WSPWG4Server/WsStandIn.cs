// Stand-in for the suite's web service (WSPWG4): every endpoint the 006 clients call, answered in
// the shape each client parses, from the state in WsState. A non-2xx answer carries a bare
// negative code. The licence rules hold: activation is never granted, and subscriptions,
// boot-update permission, can-recode and the new-checksum flag are "no" until a test grants them.
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Obnovel.PWG4.WS.Client.Enumerators;
using Obnovel.PWG4.WS.Client.Models;
using WSPWG4CommonResources.Data;

namespace WSPWG4Server
{
    public static class WsStandIn
    {
        public const int UnknownDevice = -1, WrongSignature = -2, NotFound = -3, Refused = -4, BadRequest = -5;

        /// <summary>Builds the service from command-line arguments: --urls (127.0.0.1 only) and --data.</summary>
        public static WebApplication Build(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            string url = builder.Configuration["urls"] ?? "http://127.0.0.1:5080";
            if (!url.Split(';').All(u => new Uri(u).Host == "127.0.0.1"))
                throw new ArgumentException("the stand-in binds to 127.0.0.1 only");
            builder.WebHost.UseUrls(url);
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            var state = new WsState(builder.Configuration["data"] ?? "wsdata");
            builder.Services.AddSingleton(state);
            var app = builder.Build();
            Map(app, state);
            return app;
        }

        /// <summary>Hosts the service in-process for tests, on the given loopback URL.</summary>
        public static async Task<WebApplication> StartAsync(string url, string dataDir)
        {
            var app = Build(new[] { "--urls", url, "--data", dataDir });
            await app.StartAsync();
            return app;
        }

        public static WsState State(this WebApplication app) => app.Services.GetRequiredService<WsState>();

        private static IResult Code(int code, int status) => Results.Text(code.ToString(), "application/json", statusCode: status);
        private static IResult Num(long n, bool quoted = true) => Results.Text(quoted ? $"\"{n}\"" : n.ToString(), "application/json");
        private static IResult Flag(bool value) => Results.Text(value ? "true" : "false", "application/json");
        private static IResult B64(byte[] data) => data == null ? Code(NotFound, 404) : Results.Text($"\"{Convert.ToBase64String(data)}\"", "application/json");
        private static IResult Missing => Code(NotFound, 404);

        private static void Map(WebApplication app, WsState s)
        {
            // The device named by a serial number and proved by its signature, or the refusal.
            IResult Check(string sn, byte[] signature)
            {
                DeviceRecord device = s.FindDevice(sn);
                if (device == null) return Code(UnknownDevice, 404);
                return signature != null && signature.SequenceEqual(device.Signature) ? null : Code(WrongSignature, 403);
            }

            // Object form: a JSON body.
            void Obj<T>(string path, Func<T, IResult> handle) => app.MapPost(path, async (HttpRequest r) =>
            {
                T body;
                try { body = await r.ReadFromJsonAsync<T>(); } catch (Exception) { body = default; }
                return body == null ? Code(BadRequest, 400) : handle(body);
            });
            // Object form of a device: the JSON body's serial number and signature are checked first.
            void Dev<T>(string path, Func<T, string> sn, Func<T, byte[]> signature, Func<T, IResult> handle)
                => Obj<T>(path, b => Check(sn(b), signature(b)) ?? handle(b));
            // Query form: the query, and the multipart uploads whose "signFile" proves the device.
            void Query(string path, bool device, Func<IQueryCollection, IFormFileCollection, IResult> handle) => app.MapPost(path, async (HttpRequest r) =>
            {
                IFormFileCollection files = r.HasFormContentType ? (await r.ReadFormAsync()).Files : new FormFileCollection();
                return (device ? Check(r.Query["sn"], Bytes(files["signFile"])) : null) ?? handle(r.Query, files);
            });

            byte[] Sn(string package) => s.Read("updates", "SN", package);
            byte[] Nsn(string package) => s.Read("updates", "NSN", package);

            // ---- Update service ----
            app.MapPost("/UPD/GetSeed", () => Num(RandomNumberGenerator.GetInt32(int.MaxValue)));
            Dev<AuthRequest>("/UPD/AuthObj", b => b.sn, b => b.signFile?.Data, b => Num(0));
            Query("/UPD/Auth", true, (q, f) => Num(0));
            Dev<AbilBOOTRequest>("/UPD/get-update-boot-flag", b => b.sn, b => b.signFile?.Data, b => Flag(s.Has(Grant.BootUpdate, b.sn)));
            Dev<AbilBOOTRequest>("/UPD/GetAbilBOOT", b => b.sn, b => b.signFile?.Data,
                b => s.Has(Grant.BootUpdate, b.sn) ? B64(s.Read("boot", "boot.bin")) : Code(Refused, 403));
            Dev<GetUPDLengthSNRequest>("/UPD/GetUPDLengthSNObj", b => b.sn, b => b.signFile?.Data, b => Length(Sn(b.package)));
            Query("/UPD/GetUPDLengthSN", true, (q, f) => Length(Sn(q["package"])));
            Obj<UpdaPackageRequest>("/UPD/GetUPDLengthNSNObj", b => Length(Nsn(b.package)));
            Query("/UPD/GetUPDLengthNSN", false, (q, f) => Length(Nsn(q["package"])));
            Dev<GetUPDFileSNRequest>("/UPD/GetUPDFileSNObj", b => b.sn, b => b.signFile?.Data, b => B64(Sn(b.package)));
            Query("/UPD/GetUPDFileSN", true, (q, f) => B64(Sn(q["package"])));
            Obj<UpdaPackageRequest>("/UPD/GetUPDFileNSNObj", b => B64(Nsn(b.package)));
            Query("/UPD/GetUPDFileNSN", false, (q, f) => B64(Nsn(q["package"])));
            app.MapPost("/UPD/get-upd-packages/{start:int}/{end:int}", async (HttpRequest r, int start, int end) =>
            {
                var b = await r.ReadFromJsonAsync<GetUPDFileSNRequest>();
                return Check(b.sn, b.signFile?.Data) ?? Range(Sn(b.package), start, end);
            });
            app.MapPost("/UPD/get-upd-packages-nsn/{start:int}/{end:int}", async (HttpRequest r, int start, int end)
                => Range(Nsn((await r.ReadFromJsonAsync<UpdaPackageRequest>()).package), start, end));
            Dev<RecoveryRequest>("/recovery/get-recovery-update", b => b.SerialNumber, b => b.SignFile?.Data, b => B64(Sn(b.Package)));

            // ---- Configuration service ----
            Dev<CFGFileRequest>("/CFG/GetObj", b => b.sn, b => b.signFile?.Data, b => B64(s.Read("cfg", b.sn + ".cfg")));
            Query("/CFG/Get", true, (q, f) => B64(s.Read("cfg", q["sn"] + ".cfg")));
            Dev<CFGFileRequest>("/CFG/RemoveObj", b => b.sn, b => b.signFile?.Data, b => s.Delete("cfg", b.sn + ".cfg") ? Num(0) : Missing);
            Query("/CFG/Remove", true, (q, f) => s.Delete("cfg", q["sn"] + ".cfg") ? Num(0) : Missing);
            Dev<SaveResistorConfigRequest>("/device/save-resistor-config", b => b.SerialNumber, b => b.Signature?.Data,
                b => Recorded("resistor-configs", new { b.SerialNumber, b.Config }));
            Dev<SaveVersionRequest>("/device/save-version", b => b.SerialNumber, b => b.Signature?.Data,
                b => Recorded("versions", new { b.SerialNumber, b.Version, b.OS }));
            Dev<SaveTemperatureRequest>("/device/save-temperature", b => b.SerialNumber, b => b.Signature?.Data,
                b => Recorded("temperatures", new { b.SerialNumber, b.Temperature }));
            Obj<SendMessageRequest>("/device/send-suite-message", b => Recorded("suite-messages", new { b.SerialNumber, b.TypeDescription, b.Object }));

            IResult Recorded(string kind, object entry) { s.Record(kind, entry); return Num(0); }

            // ---- Checksum service: a plain correction, not the real algorithm ----
            // The file as the service last left it: patched or corrected, else as it was sent.
            byte[] Current(string sn, string guid) => s.Read("checksum", sn, guid + ".fixed") ?? s.Read("checksum", sn, guid);
            IResult NeedOri(string sn, string guid, bool quoted) => Num(s.Read("checksum", sn, guid) == null ? 1 : 0, quoted);
            IResult Calculate(string sn, string guid, bool quoted)
            {
                byte[] file = Current(sn, guid);
                if (file == null) return Missing;
                if (file.Length < 4) return Code(BadRequest, 400);
                // The last four bytes become the value that brings the byte sum to zero.
                uint sum = 0;
                for (int i = 0; i < file.Length - 4; i++) sum += file[i];
                BitConverter.GetBytes(0u - sum).CopyTo(file, file.Length - 4);
                s.Write(file, "checksum", sn, guid + ".fixed");
                return Num(0, quoted);
            }
            IResult Patch(string sn, string namePrt, string guid, bool quoted)
            {
                byte[] file = Current(sn, guid), patch = s.Read("prt", namePrt);
                if (file == null || patch == null) return Missing;
                Array.Copy(patch, file, Math.Min(patch.Length, file.Length));
                s.Write(file, "checksum", sn, guid + ".fixed");
                return Num(0, quoted);
            }
            Dev<NeedOriRequest>("/Checksum/NeedOriObj", b => b.sn, b => b.signFile?.Data, b => NeedOri(b.sn, b.guid, true));
            Dev<CalculateChecksumRequest>("/Checksum/CalculateObj", b => b.sn, b => b.signFile?.Data, b => Calculate(b.sn, b.guid, true));
            Dev<PatchRequest>("/Checksum/PatchObj", b => b.sn, b => b.signFile?.Data, b => Patch(b.sn, b.namePrt, b.guid, true));
            Query("/Checksum/NeedOri", true, (q, f) => NeedOri(q["sn"], q["guid"], false));
            Query("/Checksum/Calculate", true, (q, f) => Calculate(q["sn"], q["guid"], false));
            Query("/Checksum/Patch", true, (q, f) => Patch(q["sn"], q["namePrt"], q["guid"], false));

            // ---- File service ----
            IResult Store(byte[] data, bool quoted, params string[] path) { if (data == null) return Code(BadRequest, 400); s.Write(data, path); return Num(0, quoted); }
            // A new file replaces the one before and whatever the service made of it.
            IResult SendChecksum(string sn, string guid, byte[] data, bool quoted) { if (data != null) s.Delete("checksum", sn, guid + ".fixed"); return Store(data, quoted, "checksum", sn, guid); }
            IResult VrFile(string sn) { byte[] data = s.Read("vr", sn + ".bin"); return data == null ? Missing : Results.Json(new VRFileObject { Name = sn + ".bin", Data = data }); }
            Dev<SendChecksumFileRequest>("/Files/SendChecksumFileObj", b => b.sn, b => b.signFile?.Data, b => SendChecksum(b.sn, b.guid, b.fileSent?.Data, true));
            Query("/Files/SendChecksumFile", true, (q, f) => SendChecksum(q["sn"], q["guid"], Bytes(f.FirstOrDefault(x => x.Name != "signFile")), false));
            Dev<GetChecksumFileRequest>("/Files/GetChecksumFileObj", b => b.sn, b => b.signFile?.Data, b => B64(s.Read("checksum", b.sn, b.guid + ".fixed")));
            Query("/Files/GetChecksumFile", true, (q, f) => B64(s.Read("checksum", q["sn"], q["guid"] + ".fixed")));
            Dev<SendChecksumFileRequest>("/Files/send-file-to-aws", b => b.sn, b => b.signFile?.Data, b => Store(b.fileSent?.Data, true, "aws", b.sn, b.guid));
            Dev<GetChecksumFileRequest>("/Files/get-file-from-aws", b => b.sn, b => b.signFile?.Data, b => B64(s.Read("aws", b.sn, b.guid)));
            Dev<GetVRFileRequest>("/Files/GetVRFileObj", b => b.sn, b => b.signFile?.Data, b => VrFile(b.sn));
            Query("/Files/GetVRFile", true, (q, f) => VrFile(q["sn"]));
            Dev<VagFileRequest>("/Files/CompressFile", b => b.sn, b => b.SignFile?.Data, b =>
            {
                if (b.File?.Data == null) return Code(BadRequest, 400);
                using var zip = new MemoryStream();
                using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
                using (Stream entry = archive.CreateEntry(b.File.Name ?? "file").Open())
                    entry.Write(b.File.Data);
                return B64(zip.ToArray());
            });
            Dev<OnlineCloneRequest>("/Files/SendOnlineCloneRequest", b => b.SerialNumber, b => b.Signature?.Data, b =>
            {
                if (b.OriginalBackup?.Data == null) return Code(BadRequest, 400);
                int id = s.NextCloneId();
                s.Write(JsonSerializer.SerializeToUtf8Bytes(b), "clones", id + ".json");
                return Num(id);
            });
            OnlineCloneRequest Clone(OnlineClonePollingRequest b)
            {
                byte[] json = s.Read("clones", b.CloneId + ".json");
                var clone = json == null ? null : JsonSerializer.Deserialize<OnlineCloneRequest>(json);
                return clone?.SerialNumber == b.SerialNumber ? clone : null;
            }
            Dev<OnlineClonePollingRequest>("/Files/GetOnlineCloneRequestState", b => b.SerialNumber, b => b.Signature?.Data, b =>
            {
                OnlineCloneRequest clone = Clone(b);
                if (clone == null) return Missing;
                // The clone: the destination backup with the original's content laid over it.
                byte[] result = (byte[])(clone.DestinationBackup?.Data ?? clone.OriginalBackup.Data).Clone();
                Array.Copy(clone.OriginalBackup.Data, result, Math.Min(result.Length, clone.OriginalBackup.Data.Length));
                return Results.Json(new CloneOnlineResponse { State = "DONE", HasFinished = true, Backup = Convert.ToBase64String(result) });
            });
            Dev<OnlineClonePollingRequest>("/Files/DeleteClonedBackup", b => b.SerialNumber, b => b.Signature?.Data,
                b => Clone(b) != null && s.Delete("clones", b.CloneId + ".json") ? Num(0) : Missing);
            app.MapPost("/Files/can-device-use-new-checksum", (string i_serialNumber)
                => s.FindDevice(i_serialNumber) == null ? Code(UnknownDevice, 404) : Flag(s.Has(Grant.NewChecksum, i_serialNumber)));

            // ---- Device service ----
            Dev<DeviceStatusRequest>("/Device/get-activation-status", b => b.SerialNumber, b => b.Signature?.Data,
                b => Num((int)DeviceActivationStates.REG_NOT_ACT));
            Dev<DeviceStatusRequest>("/Device/get-can-recode-value", b => b.SerialNumber, b => b.Signature?.Data, b => Flag(s.Has(Grant.CanRecode, b.SerialNumber)));
            Dev<CustomerCodeRequest>("/Device/get-customer-code", b => b.SerialNumber, b => b.Signature?.Data, b =>
            {
                string code = s.FindDevice(b.SerialNumber).CustomerCode;
                return code == null ? Missing : Results.Text($"\"{code}\"", "application/json");
            });
            Dev<SubscriptionRequest>("/Subscriptions/get-subscription-info", b => b.SerialNumber, b => b.Signature?.Data,
                b => Results.Json(new SubscriptionResult { IsPaid = s.Has(Grant.Subscription, b.SerialNumber) }));
            Dev<SubscriptionRequest>("/Subscriptions/get-subscription-info-suite", b => b.SerialNumber, b => b.Signature?.Data,
                b => Results.Json(new SubscriptionResult { IsPaid = s.Has(Grant.SuiteSubscription, b.SerialNumber) }));
            Dev<AuthRequest>("/Manuals/generate-otp", b => b.sn, b => b.signFile?.Data, b =>
            {
                // Six digits from the signature and the current 30-second window.
                byte[] mac = HMACSHA256.HashData(b.signFile.Data, Encoding.UTF8.GetBytes($"{b.sn}:{DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30}"));
                return Results.Text($"\"{BitConverter.ToUInt32(mac) % 1000000:D6}\"", "application/json");
            });
            Dev<SSORegistrationRequest>("/SSORegistration/generate-sso-token", b => b.SerialNumber, b => b.Signature?.Data, b =>
            {
                byte[] token = s.Read("sso", b.SerialNumber + ".token");
                if (token == null) s.Write(Encoding.UTF8.GetBytes(Guid.NewGuid().ToString("N")), "sso", b.SerialNumber + ".token");
                return Results.Json(new SSORegistrationResponse { IsRegistered = token != null, Token = Encoding.UTF8.GetString(token ?? s.Read("sso", b.SerialNumber + ".token")) });
            });
            // Seed and key: a plain keyed hash of the device's message, not the real algorithm.
            IResult SeedKey(SeedAndKeyRequest b, string key) => b.InMessage?.Data == null ? Code(BadRequest, 400)
                : B64(HMACSHA256.HashData(b.Signature.Data.Concat(Encoding.UTF8.GetBytes(key)).ToArray(), b.InMessage.Data.Concat(BitConverter.GetBytes(b.RandomNumber)).ToArray()));
            Dev<SeedAndKeyRequest>("/SeedAndKey", b => b.SerialNumber, b => b.Signature?.Data, b => SeedKey(b, "live"));
            Dev<SeedAndKeyRequest>("/SeedAndKey/test-sk", b => b.SerialNumber, b => b.Signature?.Data, b => SeedKey(b, "test"));

            // ---- Log and protocol services ----
            Dev<LOGFileRequest>("/LOG/SendObj", b => b.sn, b => b.signFile?.Data, b => Store(b.logFile?.Data, true, "logs", b.sn, $"{b.id}_{b.logFile?.Name}"));
            Query("/LOG/Send", true, (q, f) =>
            {
                var logs = f.Where(x => x.Name != "signFile").ToList();
                if (logs.Count == 0) return Code(BadRequest, 400);
                foreach (var log in logs) s.Write(Bytes(log), "logs", q["sn"], $"{q["id"]}_{log.FileName}");
                return Num(0, false);
            });
            Dev<PRTRequest>("/PRT/GetObj", b => b.sn, b => b.signFile?.Data, b => B64(s.Read("prt", b.namePrt)));
            Query("/PRT/Get", true, (q, f) => B64(s.Read("prt", q["namePrt"])));
            Dev<ProtocolGroupRequest>("/PRT/is-in-group", b => b.SerialNumber, b => b.Signature?.Data, b =>
            {
                byte[] json = s.Read("prt", "groups.json");
                var groups = json == null ? null : JsonSerializer.Deserialize<System.Collections.Generic.Dictionary<string, int[]>>(json);
                bool inGroup = groups != null && groups.TryGetValue(b.IdToCheck.ToString(), out int[] ids) && ids.Contains(b.ProtocolId);
                return Results.Json(new IsInGroupResponse { IsInGroup = inGroup });
            });
        }

        private static IResult Length(byte[] file) => file == null ? Missing : Num(file.Length);

        private static IResult Range(byte[] file, int start, int end)
            => file == null ? Missing : start < 0 || start > end || end > file.Length ? Code(BadRequest, 400) : B64(file[start..end]);

        private static byte[] Bytes(IFormFile file)
        {
            if (file == null) return null;
            using var buffer = new MemoryStream();
            file.CopyTo(buffer);
            return buffer.ToArray();
        }
    }
}
