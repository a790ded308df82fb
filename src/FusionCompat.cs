using HarmonyLib;
using Il2CppSLZ.Marrow.Pool;
using LabFusion.Data;
using LabFusion.Extensions;
using LabFusion.Network;
using LabFusion.Player;
using LabFusion.Representation;
using LabFusion.Senders;
using LabFusion.Utilities;
using MelonLoader;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using UnityEngine;

namespace FusionGuard
{
    // Stable platform ID across Official Fusion and Fusion EOS.
    // Official Fusion: the ulong PlatformID rendered as decimal.
    // Fusion EOS: the PlatformID string.
    internal static class FusionCompat
    {
        private const BindingFlags PubStatic = BindingFlags.Public | BindingFlags.Static;
        private const BindingFlags PubInst = BindingFlags.Public | BindingFlags.Instance;
        private static PropertyInfo _playerIdPlat, _playerInfoPlat;
        private static MethodInfo _fetchPerm, _setPerm, _deny, _pardon, _disconnectUser;
        private static bool _init;

        internal static bool StringIds { get; private set; }

        internal static void Init()
        {
            // Binding runs once per process. A method not found here stays null, and every call
            // that needs it becomes a no-op.
            if (_init) return;
            _init = true;
            _playerIdPlat = typeof(PlayerID).GetProperty("PlatformID", PubInst);
            _playerInfoPlat = typeof(PlayerInfo).GetProperty("PlatformID", PubInst);
            // A string PlatformID marks the EOS build. A missing property or a ulong one leaves
            // StringIds false, so the Official Fusion path is the default.
            StringIds = _playerIdPlat != null && _playerIdPlat.PropertyType == typeof(string);

            var fp = typeof(FusionPermissions);
            _fetchPerm = fp.GetMethods(PubStatic).FirstOrDefault(m => m.Name == "FetchPermissionLevel" && m.GetParameters().Length == 3);
            _setPerm = fp.GetMethods(PubStatic).FirstOrDefault(m => m.Name == "TrySetPermission" && m.GetParameters().Length == 3);
            _pardon = typeof(NetworkHelper).GetMethods(PubStatic).FirstOrDefault(m => m.Name == "PardonUser" && m.GetParameters().Length == 1);
        }

        internal static string Mode => StringIds ? "Fusion EOS (Epic/Quest)" : "Official Fusion (SteamVR)";
        internal static bool PermsOk { get { Init(); return _fetchPerm != null; } }

        // Normalisation: ulong -> decimal, else ToString. Empty if value unavailable.
        internal static string Plat(PlayerID player)
        {
            // The cast to object compares the reference directly and skips any == operator
            // PlayerID may define.
            if ((object)player == null) return string.Empty;
            Init();
            return Normalize(_playerIdPlat?.GetValue(player));
        }

        internal static string BanPlat(PlayerInfo info)
        {
            if ((object)info == null) return string.Empty;
            Init();
            return Normalize(_playerInfoPlat?.GetValue(info));
        }

        internal static bool Has(string plat) => !string.IsNullOrEmpty(plat);

        private static string Normalize(object value)
        {
            if (value == null) return string.Empty;
            // A zero ulong counts as "no ID", so Has() rejects it. For example, 12345 gives
            // "12345" and 0 gives "".
            if (value is ulong u) return u == 0 ? string.Empty : u.ToString();
            return value.ToString() ?? string.Empty;
        }

        // Converts the unified string into the parameter type expected by Fusion.
        private static bool TryArg(string plat, Type target, out object arg)
        {
            arg = null;
            if (!Has(plat)) return false;
            if (target == typeof(string)) { arg = plat; return true; }
            // An ID that does not parse, such as an EOS string sent to a ulong parameter, is
            // refused rather than converted.
            if (target == typeof(ulong) && ulong.TryParse(plat, out var u)) { arg = u; return true; }
            return false;
        }

        internal static PermissionLevel FetchPermission(string plat)
        {
            Init();
            // A missing method or an ID that cannot be converted yields DEFAULT instead of
            // throwing.
            if (_fetchPerm == null || !TryArg(plat, _fetchPerm.GetParameters()[0].ParameterType, out var arg))
                return PermissionLevel.DEFAULT;
            // Invoke writes out-parameter values back into this array, so the level is read from
            // index 1 after the call.
            var args = new object[] { arg, null, null };
            _fetchPerm.Invoke(null, args);
            // Anything other than a PermissionLevel in the out slot, including null, falls back to
            // DEFAULT.
            return args[1] is PermissionLevel l ? l : PermissionLevel.DEFAULT;
        }

        internal static void SetPermission(string plat, string username, PermissionLevel level)
        {
            Init();
            if (_setPerm == null || !TryArg(plat, _setPerm.GetParameters()[0].ParameterType, out var arg)) return;
            _setPerm.Invoke(null, new object[] { arg, username, level });
        }

        internal static void Deny(string plat, string reason)
        {
            try
            {
                // This is bound lazily and not in Init. While it is not found, the lookup repeats
                // on every call.
                if (_deny == null) _deny = typeof(ConnectionSender).GetMethods(PubStatic)
                    .FirstOrDefault(m => m.Name == "SendConnectionDeny" && m.GetParameters().Length == 2);
                if (_deny == null || !TryArg(plat, _deny.GetParameters()[0].ParameterType, out var arg)) return;
                _deny.Invoke(null, new object[] { arg, reason });
            }
            catch { }
        }

        internal static void Pardon(string plat)
        {
            Init();
            if (_pardon == null || !TryArg(plat, _pardon.GetParameters()[0].ParameterType, out var arg)) return;
            _pardon.Invoke(null, new object[] { arg });
        }

        internal static void CloseConnection(string plat)
        {
            try
            {
                // Bound lazily like _deny. The lookup repeats on every call until the method is
                // found.
                if (_disconnectUser == null) _disconnectUser = typeof(NetworkConnectionManager).GetMethods(PubStatic)
                    .FirstOrDefault(m => m.Name == "DisconnectUser" && m.GetParameters().Length == 1);
                if (_disconnectUser == null || !TryArg(plat, _disconnectUser.GetParameters()[0].ParameterType, out var arg)) return;
                _disconnectUser.Invoke(null, new object[] { arg });
            }
            catch { }
        }
    }

    // Identification aid. Asks the EOS SDK (Epic Online Services) via reflection for the
    // account type linked to a player's ID. An unresolved ID is queried again after a delay.
    // Every reflection step stays best-effort (bind by names).
    internal static class PlatformDetect
    {
        private const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
        private static bool _init, _ok;
        private static PropertyInfo _connectProp;
        private static FieldInfo _runtimeField, _connIface, _localUser;
        private static MethodInfo _fromString, _copyInfo, _query;
        private static ConstructorInfo _utfCtor;
        private static Type _copyOptT, _queryOptT, _puidT;
        private static Delegate _callback;
        /// <summary>
        /// Resolved account types are kept for the process lifetime. Clear() does not touch them.
        /// </summary>
        private static readonly Dictionary<string, string> cache = new Dictionary<string, string>();
        /// <summary>
        /// Holds the realtime of the last mapping query sent for each ID.
        /// </summary>
        private static readonly Dictionary<string, float> asked = new Dictionary<string, float>();

        private static void Init()
        {
            if (_init) return;
            // The flag is set before the try, so a failed bind is never retried and _ok stays
            // false for the rest of the process.
            _init = true;
            try
            {
                var fusionAsm = typeof(PlayerID).Assembly;
                Type runtimeFacade = fusionAsm.GetType("LabFusion.Network.EOSRuntime");
                Type provider = fusionAsm.GetType("LabFusion.Network.EpicGamesNetworkLayer");
                if (provider != null) _runtimeField = provider.GetField("Runtime", All);
                Type connectWrap = fusionAsm.GetType("LabFusion.Network.EOSConnect");
                _puidT = fusionAsm.GetType("Epic.OnlineServices.ProductUserId");
                Type utfT = fusionAsm.GetType("Epic.OnlineServices.Utf8String");
                Type connIfaceT = fusionAsm.GetType("Epic.OnlineServices.Connect.ConnectInterface");
                _copyOptT = fusionAsm.GetType("Epic.OnlineServices.Connect.CopyProductUserInfoOptions");
                _queryOptT = fusionAsm.GetType("Epic.OnlineServices.Connect.QueryProductUserIdMappingsOptions");
                Type cbIfaceT = fusionAsm.GetType("Epic.OnlineServices.Connect.OnQueryProductUserIdMappingsCallback");
                if (runtimeFacade == null || connectWrap == null || _puidT == null || utfT == null || connIfaceT == null
                    || _copyOptT == null || _queryOptT == null || cbIfaceT == null) return;

                _connectProp = runtimeFacade.GetProperty("Connect", All);
                _connIface = connectWrap.GetField("ConnectInterface", All);
                _localUser = connectWrap.GetField("LocalUserId", All);
                _fromString = _puidT.GetMethod("FromString", BindingFlags.Public | BindingFlags.Static, null, new[] { utfT }, null);
                _utfCtor = utfT.GetConstructor(new[] { typeof(string) });
                _copyInfo = connIfaceT.GetMethod("CopyProductUserInfo", All);
                _query = connIfaceT.GetMethod("QueryProductUserIdMappings", All);
                // No-op completion callback for the mapping query.
                Type cbDataT = cbIfaceT.GetMethod("Invoke").GetParameters()[0].ParameterType;
                var p = System.Linq.Expressions.Expression.Parameter(cbDataT, "data");
                _callback = System.Linq.Expressions.Expression.Lambda(cbIfaceT,
                    System.Linq.Expressions.Expression.Empty(), p).Compile();

                // Get() proceeds only when every member bound. Otherwise it always answers "?".
                _ok = _connectProp != null && _runtimeField != null && _connIface != null && _localUser != null
                    && _fromString != null && _utfCtor != null && _copyInfo != null && _query != null;
            }
            catch (Exception e)
            {
                _ok = false;
                MelonLogger.Warning("[Platform] init : " + e.Message);
            }
        }

        /// <summary>
        /// Only the query timestamps are reset, so IDs can be asked again at once while cached
        /// answers survive.
        /// </summary>
        internal static void Clear() => asked.Clear();

        // PC / QUEST / other account type for an id already seen; "?" until the query resolves.
        internal static string Get(string plat)
        {
            if (!FusionCompat.Has(plat)) return "?";
            // A ulong ID only occurs on Official Fusion, so it is reported as PC without asking
            // EOS.
            if (!FusionCompat.StringIds) return "PC";
            if (cache.TryGetValue(plat, out var hit)) return hit;
            Init();
            if (!_ok) return "?";
            try
            {
                var layer = NetworkLayerManager.Layer;
                // GetValue would throw unless the active layer is the type that declares the
                // Runtime field.
                if (layer == null || !_runtimeField.DeclaringType.IsInstanceOfType(layer)) return "?";
                object runtime = _runtimeField.GetValue(layer);
                object connWrap = runtime != null ? _connectProp.GetValue(runtime) : null;
                if (connWrap == null) return "?";
                object iface = _connIface.GetValue(connWrap);
                object local = _localUser.GetValue(connWrap);
                // FromString accepts a Utf8String, not a plain string, so the ID is wrapped first.
                object target = _fromString.Invoke(null, new object[] { _utfCtor.Invoke(new object[] { plat }) });
                if (iface == null || target == null) return "?";

                object copyOpt = Activator.CreateInstance(_copyOptT);
                _copyOptT.GetProperty("TargetUserId").SetValue(copyOpt, target);
                var args = new object[] { copyOpt, null };
                object copyRes = _copyInfo.Invoke(iface, args);
                // The result is checked by its enum name. args[1] holds the copied info only on
                // success.
                if (copyRes != null && copyRes.ToString() == "Success" && args[1] != null)
                {
                    object info = args[1];
                    string accountType = info.GetType().GetProperty("AccountIdType")?.GetValue(info)?.ToString() ?? "";
                    // Steam maps to PC, Oculus to QUEST and Epic to "PC (Epic)". Any other type
                    // appears upper-cased. An empty type is not cached, so the next call tries
                    // again.
                    string mapped = accountType == "Steam" ? "PC" : accountType == "Oculus" ? "QUEST" : accountType == "Epic" ? "PC (Epic)" : accountType.ToUpperInvariant();
                    if (!string.IsNullOrEmpty(mapped)) { cache[plat] = mapped; return mapped; }
                }

                // Not cached yet: query the mapping once per ID, retried after 20 s if no results.
                float now = Time.realtimeSinceStartup;
                // A query needs the local user. For one ID asked at 100 s, a call at 115 s sends
                // nothing and a call at 121 s queries again. The query's result only shows up
                // through a later CopyProductUserInfo.
                if (local != null && (!asked.TryGetValue(plat, out float last) || now - last > 20f))
                {
                    asked[plat] = now;
                    object qOpt = Activator.CreateInstance(_queryOptT);
                    _queryOptT.GetProperty("LocalUserId").SetValue(qOpt, local);
                    var targetIds = Array.CreateInstance(_puidT, 1);
                    targetIds.SetValue(target, 0);
                    _queryOptT.GetProperty("ProductUserIds").SetValue(qOpt, targetIds);
                    _query.Invoke(iface, new object[] { qOpt, null, _callback });
                }
            }
            catch (Exception e)
            {
                // Reflection wraps target exceptions, so the inner message is logged when there is
                // one.
                MelonLogger.Warning("[Platform] " + (e.InnerException?.Message ?? e.Message));
            }
            return "?";
        }
    }

    // One consolidated, expandable alert per (player, pattern): no per-event spam.
    internal class SecAlert
    {
        public string Kind; public byte Small; public string PlatformID, Name, Reason;
        /// <summary>
        /// Count and Last fold repeated events into this single alert.
        /// </summary>
        public int Count; public float Last;
        // Inspect buttons in the expanded alert.
        public byte? Target; public string TargetName;
        public bool Ban, Kicked;   // consequence applied
        public float KickedAt;     // real-time of the hard kick
        public bool Allowed;
    }

    // Live state of a player we are inspecting.
    internal class PlayerHold
    {
        /// <summary>
        /// Holds are keyed by small ID rather than platform ID.
        /// </summary>
        public byte SmallID;                // hold key (stable across disconnect)
        public string PlatformID, Name;
        public int Total, Particles, Dropped;
        public bool ByParticles, Quarantine;
        public int ScoreAtStart;            // score when target is first held
        public readonly Dictionary<string, int> Counts = new Dictionary<string, int>();
        public readonly Dictionary<string, string> Titles = new Dictionary<string, string>();
        public readonly List<PendingSpawn> Queue = new List<PendingSpawn>(); // Held weapon/projectile
        public readonly List<PendingSpawn> FxQueue = new List<PendingSpawn>(); // Held particle FX
    }

    // A held spawn: the call to replay or to discard.
    internal class PendingSpawn
    {
        public object Handler;
        public MethodInfo Method;
        public ReceivedMessage Message;
        public byte Owner;
        public bool Particle;
        /// <summary>
        /// -1 means no entity ID was recorded.
        /// </summary>
        public int EntityID = -1;
    }

    // A visual (particle) tracked by the mod.
    internal class FxEntry { public Poolee Poolee; public GameObject Go; public byte Owner; public float Time; }
}
