// Part of the engine stand-in (see Program.cs): the server's accounts, kept in users.json beside the
// history file. A key is stored as its SHA-256; a recoverable key is also kept encrypted (DPAPI) so its
// profile can be shown again.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace BelsaNo.Engine {
    internal sealed class UserStore {
        readonly string file;
        readonly JavaScriptSerializer json;
        readonly List<Dictionary<string, object>> users;

        /// On first start the store gets one admin with a random key, and admin.belsano beside it: a
        /// profile in the client's import format with the client's default endpoint and that key.
        internal UserStore(string directory, JavaScriptSerializer json) {
            this.json = json;
            file = Path.Combine(directory, "users.json");
            if (File.Exists(file)) {
                users = json.Deserialize<List<Dictionary<string, object>>>(File.ReadAllText(file, Encoding.UTF8));
                return;
            }
            users = new List<Dictionary<string, object>>();
            string token = NewKey();
            Add("admin", "admin", token);
            File.WriteAllText(Path.Combine(directory, "admin.belsano"), json.Serialize(new Dictionary<string, object> {
                { "version", 1 }, { "endpoint", Engine.DefaultEndpoint }, { "token", token }, { "bootstrapIP", "" }, { "user", "admin" } }), new UTF8Encoding(false));
        }

        internal static string NewKey() {
            var bytes = new byte[32];
            using (var random = RandomNumberGenerator.Create()) random.GetBytes(bytes);
            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        static string Hash(string token) {
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(token))).Replace("-", "").ToLowerInvariant();
        }

        internal Dictionary<string, object> Add(string name, string role, string token) {
            var user = new Dictionary<string, object> {
                { "id", Guid.NewGuid().ToString("N").Substring(0, 12) }, { "name", name }, { "role", role }, { "disabled", false },
                { "keys", new List<object> { new Dictionary<string, object> { { "hash", Hash(token) }, { "revoked", false }, { "recoverable", false } } } } };
            users.Add(user);
            MakeRecoverable(Key(user), token);
            return user;
        }

        internal static Dictionary<string, object> Key(Dictionary<string, object> user) {
            return ((System.Collections.IEnumerable)user["keys"]).Cast<Dictionary<string, object>>().First();
        }

        void MakeRecoverable(Dictionary<string, object> key, string token) {
            key["secret"] = Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(token), null, DataProtectionScope.CurrentUser));
            key["recoverable"] = true;
            Save();
        }

        /// Returns why the key is refused, or null with its user.
        internal string Authenticate(string token, out Dictionary<string, object> user) {
            string hash = Hash(token);
            user = users.FirstOrDefault(candidate => Engine.S(Key(candidate), "hash") == hash);
            if (user == null) return "Сервер не знает этот ключ доступа.";
            Dictionary<string, object> key = Key(user);
            if (Convert.ToBoolean(key["revoked"])) return "Ключ доступа отозван.";
            if (Convert.ToBoolean(user["disabled"])) return "Пользователь " + Engine.S(user, "name") + " отключён.";
            return null;
        }

        /// An identified key that the store could not show again becomes recoverable.
        internal void Remember(Dictionary<string, object> user, string token) {
            if (!Convert.ToBoolean(Key(user)["recoverable"])) MakeRecoverable(Key(user), token);
        }

        internal Dictionary<string, object> Find(string id) {
            Dictionary<string, object> user = users.FirstOrDefault(candidate => Engine.S(candidate, "id") == id);
            if (user == null) throw new InvalidOperationException("Пользователь не найден.");
            return user;
        }

        /// What the client is shown of a user: no key hashes or secrets.
        internal static Dictionary<string, object> Public(Dictionary<string, object> user) {
            Dictionary<string, object> key = Key(user);
            return new Dictionary<string, object> { { "id", user["id"] }, { "name", user["name"] }, { "role", user["role"] }, { "disabled", user["disabled"] },
                { "keys", new object[] { new Dictionary<string, object> { { "revoked", key["revoked"] }, { "recoverable", key["recoverable"] } } } } };
        }

        internal IEnumerable<Dictionary<string, object>> All { get { return users; } }

        internal void Delete(Dictionary<string, object> user) {
            if (Engine.S(user, "role") == "admin") throw new InvalidOperationException("Администратора удалить нельзя.");
            users.Remove(user);
            Save();
        }

        internal void SetDisabled(Dictionary<string, object> user, bool disabled) {
            if (Engine.S(user, "role") == "admin") throw new InvalidOperationException("Администратора отключить нельзя.");
            user["disabled"] = disabled;
            Save();
        }

        internal string Token(Dictionary<string, object> user) {
            Dictionary<string, object> key = Key(user);
            if (Convert.ToBoolean(key["revoked"]) || !Convert.ToBoolean(key["recoverable"]))
                throw new InvalidOperationException("Ключ пользователя нельзя показать повторно: импортируйте его профиль.");
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String((string)key["secret"]), null, DataProtectionScope.CurrentUser));
        }

        internal void Restore(Dictionary<string, object> user, string token) {
            if (Engine.S(Key(user), "hash") != Hash(token)) throw new InvalidOperationException("Профиль не относится к этому пользователю.");
            MakeRecoverable(Key(user), token);
        }

        void Save() {
            string pending = file + ".pending";
            File.WriteAllText(pending, json.Serialize(users), new UTF8Encoding(false));
            if (File.Exists(file)) File.Delete(file);
            File.Move(pending, file);
        }
    }
}
