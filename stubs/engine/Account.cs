// Part of the engine stand-in (see Program.cs): account commands against the user store, profile QR
// codes (QRCoder) and the update feed that hands out the installer stand-in (stubs/installer).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using QRCoder;

namespace BelsaNo.Engine {
    internal sealed partial class Engine {
        static readonly string BaseDirectory = AppDomain.CurrentDomain.BaseDirectory;

        bool HandleAccount(int id, string command, Dictionary<string, object> config, Dictionary<string, object> data) {
            switch (command) {
                case "identity": Reply(id, "", Identify(config)); return true;
                case "profile-qr": Reply(id, "", new Dictionary<string, object> { { "png", ProfileQR(data) } }); return true;
                case "update-check": Reply(id, "", UpdateCheck()); return true;
                case "update-download": Reply(id, "", UpdateDownload()); return true;
                case "lab-sample": case "lab-probes": case "lab-capacity": case "lab-connections": Lab(id, command, config, data); return true;
            }
            if (!command.StartsWith("user")) return false;
            lock (gate) {
                Dictionary<string, object> admin = Identify(config);
                if (S(admin, "role") != "admin") throw new InvalidOperationException("Команда доступна только администратору.");
                switch (command) {
                    case "users-list": Reply(id, "", new Dictionary<string, object> { { "users", users.All.Select(UserStore.Public).ToList() } }); break;
                    case "user-create":
                        string name = S(data, "name").Trim();
                        if (name == "") throw new InvalidOperationException("Введите имя пользователя.");
                        string token = UserStore.NewKey();
                        Dictionary<string, object> user = users.Add(name, "user", token);
                        Reply(id, "", new Dictionary<string, object> { { "id", user["id"] }, { "token", token }, { "user", UserStore.Public(user) } });
                        break;
                    case "user-delete": users.Delete(users.Find(S(data, "userID"))); Reply(id, "", null); break;
                    case "user-state": users.SetDisabled(users.Find(S(data, "userID")), Convert.ToBoolean(data["disabled"])); Reply(id, "", null); break;
                    case "user-profile":
                        Dictionary<string, object> shown = users.Find(S(data, "userID"));
                        Reply(id, "", new Dictionary<string, object> { { "token", users.Token(shown) }, { "user", UserStore.Public(shown) } });
                        break;
                    case "user-profile-restore": users.Restore(users.Find(S(data, "userID")), S(data, "token")); Reply(id, "", null); break;
                    default: return false;
                }
            }
            return true;
        }

        /// {name, role} of the key's user; the key becomes recoverable once its user identifies.
        Dictionary<string, object> Identify(Dictionary<string, object> config) {
            Dictionary<string, object> user;
            string error = CheckServer(config, out user);
            if (error != null) throw new InvalidOperationException(error);
            users.Remember(user, S(config, "token"));
            return new Dictionary<string, object> { { "name", user["name"] }, { "role", user["role"] } };
        }

        /// A base64 PNG of the profile as JSON, 6 pixels per module.
        static string ProfileQR(Dictionary<string, object> profile) {
            string text = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(new Dictionary<string, object> {
                { "version", 1 }, { "endpoint", S(profile, "endpoint") }, { "token", S(profile, "token") },
                { "bootstrapIP", S(profile, "bootstrapIP") }, { "user", S(profile, "user") } });
            using (var generator = new QRCodeGenerator())
            using (QRCodeData code = generator.CreateQrCode(text, QRCodeGenerator.ECCLevel.M))
                return Convert.ToBase64String(new PngByteQRCode(code).GetGraphic(6));
        }

        /// The update feed: update-feed/manifest.json beside the stand-in ({version, notes, installer}).
        Dictionary<string, object> Manifest() {
            string file = Path.Combine(BaseDirectory, "update-feed", "manifest.json");
            if (!File.Exists(file)) throw new InvalidOperationException("Описание обновлений недоступно.");
            return json.Deserialize<Dictionary<string, object>>(File.ReadAllText(file));
        }

        Dictionary<string, object> UpdateCheck() {
            Dictionary<string, object> manifest = Manifest();
            Version installed = AssemblyName.GetAssemblyName(Path.Combine(BaseDirectory, "BelsaNo.exe")).Version;
            return new Dictionary<string, object> { { "available", new Version(S(manifest, "version")) > installed },
                { "manifest", new Dictionary<string, object> { { "version", manifest["version"] }, { "notes", manifest["notes"] } } } };
        }

        Dictionary<string, object> UpdateDownload() {
            string installer = Path.Combine(BaseDirectory, S(Manifest(), "installer"));
            string staged = Path.Combine(BaseDirectory, "updates", Path.GetFileName(installer));
            Directory.CreateDirectory(Path.GetDirectoryName(staged));
            File.Copy(installer, staged, true);
            return new Dictionary<string, object> { { "path", staged } };
        }
    }
}
