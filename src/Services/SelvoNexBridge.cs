/*
 * Extracts a native library embedded as a resource and checks its SHA-256 against a constant. It
 * then writes the library to a per-user folder, loads it and binds its exports to delegates. The
 * public wrappers cover an integrity check, file hashing, signing of verify, heartbeat, suspicious
 * and disconnect messages, handle-holder lookup and thread counting. Each wrapper calls
 * EnsureLoaded first, so the first wrapper call triggers the single load attempt. When the library
 * or an export is unavailable, wrappers return fixed fallbacks: 0x100, "unknown", null, an empty
 * list or 0.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace FiveMLauncherAC.Services;

public static class SelvoNexBridge
{
    /// <summary>
    /// Volatile so the unlocked first check in EnsureLoaded sees the value set under the lock; a
    /// zero _libHandle after that marks a failed load.
    /// </summary>
    static volatile bool _initialized;
    static nint _libHandle;

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    delegate int DelGuardCheckIntegrity();
    /// <summary>
    /// The path goes to native code as UTF-16, while the hex result comes back in an ANSI buffer.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    delegate int DelGuardGetFileSha256([MarshalAs(UnmanagedType.LPWStr)] string filePath, [MarshalAs(UnmanagedType.LPStr)] StringBuilder outHex65);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    delegate int DelGuardFindFiveMHandleHolders(int targetPid, [Out] int[] outPids, [Out] uint[] outMasks, int maxCount);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    delegate int DelGuardCountSuspiciousThreads(int targetPid);

    /// <summary>
    /// The Ansi CharSet marshals every string argument and the StringBuilder output of the signing
    /// delegates as ANSI.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
    delegate int DelGuardSignVerify(string sessionId, string hwid, long ts, string nonce, string challenge, string clientHash, int passed, StringBuilder outHex65);
    [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
    delegate int DelGuardSignHeartbeat(string sessionId, long ts, string nonce, int runtimeOk, int guardFlags, StringBuilder outHex65);
    [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
    delegate int DelGuardSignSuspicious(string sessionId, string hwid, long ts, string nonce, StringBuilder outHex65);
    [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
    delegate int DelGuardSignDisconnect(string sessionId, long ts, string nonce, StringBuilder outHex65);

    /// <summary>
    /// Serializes the one-time load so only one thread extracts and loads the library.
    /// </summary>
    static readonly object _initLock = new();

    /// <summary>
    /// Compared case-insensitively three times: against the embedded bytes, an existing file and
    /// the held file just before loading; its first eight characters also form the file name.
    /// </summary>
    const string ExpectedGuardSha256 = "48b35b6e89814a70038e428f8c83516b8dee2e3a56ee5602a081d5604c0ba7fd";

    public static bool EnsureLoaded()
    {
        // Double-checked lock; _initialized is set once the load attempt has ended, so a failed
        // load is never retried and later calls return false.
        if (_initialized) return _libHandle != nint.Zero;
        lock (_initLock)
        {
            if (_initialized) return _libHandle != nint.Zero;
            try
            {
                // A missing resource returns false, and the finally block still marks loading as
                // done, so it is not retried.
                var assembly = System.Reflection.Assembly.GetExecutingAssembly();
                using var resStream = assembly.GetManifestResourceStream("FiveMLauncherAC.Native.SelvoNex.dll");
                if (resStream is null) return false;
                byte[] dllBytes;
                // The whole resource is read into memory so the bytes that are hashed are the same
                // bytes written to disk.
                using (var ms = new MemoryStream()) { resStream.CopyTo(ms); dllBytes = ms.ToArray(); }

                var embeddedSha = SHA256.HashData(dllBytes);
                var embeddedHex = Convert.ToHexString(embeddedSha).ToLowerInvariant();
                if (!string.Equals(embeddedHex, ExpectedGuardSha256, StringComparison.OrdinalIgnoreCase)) return false;

                // CreateDirectory does nothing when the folder already exists.
                var nativeDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JalvaRo", "native");
                Directory.CreateDirectory(nativeDir);
                // For example, "48b35b6e..." gives "SelvoNex_48b35b6e.dll", so a new hash writes a
                // new file name.
                var dllPath = Path.Combine(nativeDir, "SelvoNex_" + ExpectedGuardSha256[..8] + ".dll");
                // An existing file is rewritten only when its hash differs or it cannot be read; a
                // read error counts as a mismatch.
                bool needWrite = !File.Exists(dllPath);
                if (!needWrite)
                {
                    try
                    {
                        var existingSha = SHA256.HashData(File.ReadAllBytes(dllPath));
                        needWrite = !string.Equals(Convert.ToHexString(existingSha).ToLowerInvariant(), ExpectedGuardSha256, StringComparison.OrdinalIgnoreCase);
                    }
                    catch { needWrite = true; }
                }
                // A failed write throws into the outer catch, which returns false.
                if (needWrite) File.WriteAllBytes(dllPath, dllBytes);

                // The hash is checked again right before loading, with the file held open against
                // writes, renames and deletes until it is loaded, so the file that loads is the
                // one that matched.
                using (var held = new FileStream(dllPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    var diskSha = SHA256.HashData(held);
                    var diskHex = Convert.ToHexString(diskSha).ToLowerInvariant();
                    if (!string.Equals(diskHex, ExpectedGuardSha256, StringComparison.OrdinalIgnoreCase)) return false;

                    // NativeLibrary.Load throws on failure; the outer catch then resets the handle
                    // to zero.
                    _libHandle = NativeLibrary.Load(dllPath);
                }
                // A missing export leaves only its delegate null without failing the load, so it
                // disables just that wrapper.
                _fnCheckIntegrity = GetExport<DelGuardCheckIntegrity>("GuardCheckIntegrity");
                _fnGetFileSha256 = GetExport<DelGuardGetFileSha256>("GuardGetFileSha256");
                _fnSignVerify = GetExport<DelGuardSignVerify>("GuardSignVerify");
                _fnSignHeartbeat = GetExport<DelGuardSignHeartbeat>("GuardSignHeartbeat");
                _fnSignSuspicious = GetExport<DelGuardSignSuspicious>("GuardSignSuspicious");
                _fnSignDisconnect = GetExport<DelGuardSignDisconnect>("GuardSignDisconnect");
                _fnFindHandles = GetExport<DelGuardFindFiveMHandleHolders>("GuardFindFiveMHandleHolders");
                _fnCountThreads = GetExport<DelGuardCountSuspiciousThreads>("GuardCountSuspiciousThreads");

                return true;
            }
            catch { _libHandle = nint.Zero; return false; }
            finally { _initialized = true; }
        }
    }

    /// <summary>
    /// Returns null when no library is loaded or the named export is absent.
    /// </summary>
    private static T? GetExport<T>(string name) where T : Delegate
    {
        if (_libHandle == nint.Zero) return null;
        if (NativeLibrary.TryGetExport(_libHandle, name, out var addr)) return Marshal.GetDelegateForFunctionPointer<T>(addr);
        return null;
    }

    /// <summary>
    /// These stay null until EnsureLoaded binds them, and stay null for any export the library
    /// lacks.
    /// </summary>
    static DelGuardCheckIntegrity? _fnCheckIntegrity;
    static DelGuardGetFileSha256? _fnGetFileSha256;
    static DelGuardSignVerify? _fnSignVerify;
    static DelGuardSignHeartbeat? _fnSignHeartbeat;
    static DelGuardSignSuspicious? _fnSignSuspicious;
    static DelGuardSignDisconnect? _fnSignDisconnect;
    static DelGuardFindFiveMHandleHolders? _fnFindHandles;
    static DelGuardCountSuspiciousThreads? _fnCountThreads;

    /// <summary>
    /// Returns 0x100 when the library or export is unavailable; otherwise the native result is
    /// passed through unchanged.
    /// </summary>
    public static int CheckIntegrity() { if (!EnsureLoaded() || _fnCheckIntegrity is null) return 0x100; return _fnCheckIntegrity(); }

    /// <summary>
    /// An empty ProcessPath, an unloaded library or a native result other than 1 all give
    /// "unknown".
    /// </summary>
    public static string GetSelfBinarySha256()
    {
        var selfPath = Environment.ProcessPath ?? "";
        if (string.IsNullOrEmpty(selfPath) || !EnsureLoaded() || _fnGetFileSha256 is null) return "unknown";
        // A capacity of 65 holds the 64 hex characters of a SHA-256 digest plus a terminator.
        var sb = new StringBuilder(65);
        return _fnGetFileSha256(selfPath, sb) == 1 ? sb.ToString() : "unknown";
    }

    public static string? SignVerify(string sessionId, string hwid, long ts, string nonce, string challenge, string clientHash, bool passed)
    {
        // Null means no signature, either because the library is unavailable or because the native
        // call did not return 1; passed is sent as 1 or 0.
        if (!EnsureLoaded() || _fnSignVerify is null) return null;
        var sb = new StringBuilder(65);
        return _fnSignVerify(sessionId, hwid, ts, nonce, challenge, clientHash, passed ? 1 : 0, sb) == 1 ? sb.ToString() : null;
    }

    public static string? SignHeartbeat(string sessionId, long ts, string nonce, bool runtimeOk, int guardFlags)
    {
        // runtimeOk is sent as 1 or 0; guardFlags passes through unchanged.
        if (!EnsureLoaded() || _fnSignHeartbeat is null) return null;
        var sb = new StringBuilder(65);
        return _fnSignHeartbeat(sessionId, ts, nonce, runtimeOk ? 1 : 0, guardFlags, sb) == 1 ? sb.ToString() : null;
    }

    public static string? SignSuspicious(string sessionId, string hwid, long ts, string nonce)
    {
        if (!EnsureLoaded() || _fnSignSuspicious is null) return null;
        var sb = new StringBuilder(65);
        return _fnSignSuspicious(sessionId, hwid, ts, nonce, sb) == 1 ? sb.ToString() : null;
    }

    public static string? SignDisconnect(string sessionId, long ts, string nonce)
    {
        if (!EnsureLoaded() || _fnSignDisconnect is null) return null;
        var sb = new StringBuilder(65);
        return _fnSignDisconnect(sessionId, ts, nonce, sb) == 1 ? sb.ToString() : null;
    }

    public static List<(int Pid, uint Mask)> FindFiveMHandleHolders(int targetPid)
    {
        var list = new List<(int Pid, uint Mask)>();
        if (!EnsureLoaded() || _fnFindHandles is null) return list;
        // The native call fills at most 32 entries and returns a count n; for example, n = 3
        // copies pids[0..2] paired with masks[0..2], and a zero or negative n leaves the list
        // empty.
        var pids = new int[32]; var masks = new uint[32];
        int n = _fnFindHandles(targetPid, pids, masks, pids.Length);
        for (int i = 0; i < n; i++) list.Add((pids[i], masks[i]));
        return list;
    }

    /// <summary>
    /// A return of 0 when the library is unavailable cannot be told apart from a real count of
    /// zero.
    /// </summary>
    public static int CountSuspiciousThreads(int targetPid) { if (!EnsureLoaded() || _fnCountThreads is null) return 0; return _fnCountThreads(targetPid); }
}
