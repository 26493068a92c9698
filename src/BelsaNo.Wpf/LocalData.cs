/*
 * Keeps values as JSON encrypted with DPAPI in the current user's scope; reading a missing file
 * yields default.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace BelsaNo;

internal static class LocalData {
    public static T? Read<T>(string path) =>
        File.Exists(path)
            ? JsonSerializer.Deserialize<T>(ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser))
            : default;

    public static void Write<T>(string path, T value) {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var safe = ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(value), null, DataProtectionScope.CurrentUser);
        // Writing a sibling temp file and then moving it over the target leaves the old file whole
        // if the write fails.
        var temp = path + ".new";
        try {
            File.WriteAllBytes(temp, safe);
            File.Move(temp, path, true);
        } finally {
            File.Delete(temp);
        }
    }
}
