/*
 * Resolves game members by reflection so bots can drive an avatar's camera, vision target,
 * spectate point and colour across game versions. Init runs once. It looks fields and methods up
 * by exact name, then by a lowercase fuzzy match. If anything is still missing after pruning, it
 * logs several diagnostic dumps of candidate fields, serialized members and the cosmetics API.
 * Most other lookups are lazy: each one caches a FieldInfo or Type behind a "looked" flag on first
 * use, so a miss is logged once and later calls skip the search. Setters write only the members
 * that resolved, so an absent field leaves that visual unchanged.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using UnityEngine;

namespace RepoBots
{
    // Game members that differ between versions. All lookups are by name, resolved
    // once at startup, so a renamed field degrades the feature instead of the whole
    // mod failing.
    internal static class GameShim
    {
        /// <summary>
        /// Covers private members but not statics; the singleton and colour probes add
        /// BindingFlags.Static or Static-only flags explicitly where they need them.
        /// </summary>
        private const BindingFlags Inst = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

        // ----- camera transform / position / rotation -----
        private static FieldInfo _camTransform, _camPosition, _camRotation, _rotationDelta;
        private static MethodInfo _setColor;
        private static FieldInfo _colorList;
        /// <summary>
        /// Set before any lookup, so a second Init call returns at once even if the first one threw
        /// part way.
        /// </summary>
        private static bool _initialised;

        /// <summary>
        /// Must run before LookTransform, SetLook, SetColor and ColorCount. Until then their cached
        /// fields are null, so they fall back, skip writes, return false or return 0.
        /// </summary>
        internal static void Init()
        {
            if (_initialised) return;
            _initialised = true;
            // Collects labels of members that stayed null; entries are pruned below when an
            // alternative API makes them unnecessary.
            var missing = new List<string>();
            try
            {
                var pa = typeof(PlayerAvatar);

                // Exact names are tried first. The fuzzy test then accepts any Transform field
                // whose lowercase name contains "localcamera" or "cameralocal", so a field like
                // "playerLocalCameraTransform" would also match.
                _camTransform = Find(pa, typeof(Transform),
                    new[] { "localCameraTransform", "cameraTransformLocal" },
                    n => n.Contains("localcamera") || n.Contains("cameralocal"));
                // Position and rotation also need "pos" or "rot" in the name. The field-type check
                // in Find keeps a Vector3 match from landing on a Quaternion field and the
                // reverse.
                _camPosition = Find(pa, typeof(Vector3),
                    new[] { "localCameraPosition", "cameraPositionLocal" },
                    n => (n.Contains("localcamera") || n.Contains("cameralocal")) && n.Contains("pos"));
                _camRotation = Find(pa, typeof(Quaternion),
                    new[] { "localCameraRotation", "cameraRotationLocal" },
                    n => (n.Contains("localcamera") || n.Contains("cameralocal")) && n.Contains("rot"));
                // This fuzzy test is only a case-insensitive exact match, so it survives a casing
                // change but not a rename.
                _rotationDelta = Find(pa, typeof(float),
                    new[] { "clientRotationDelta" },
                    n => n == "clientrotationdelta");

                // Asks for an instance overload taking exactly one int, public or not.
                _setColor = pa.GetMethod("PlayerAvatarSetColor", Inst, null, new[] { typeof(int) }, null);
                if (_setColor == null)
                {
                    // fall back to anything that looks like it
                    foreach (var m in pa.GetMethods(Inst | BindingFlags.DeclaredOnly))
                    {
                        var p = m.GetParameters();
                        var n = m.Name.ToLowerInvariant();
                        if (p.Length == 1 && p[0].ParameterType == typeof(int)
                            && n.Contains("setcolor") && !n.EndsWith("rpc"))
                        {
                            _setColor = m;
                            break;
                        }
                    }
                }

                // The fallback takes the first List<Color> field whose name contains "color";
                // arrays or other collections of colours are not considered.
                _colorList = typeof(AssetManager).GetField("playerColors", Inst);
                if (_colorList == null)
                {
                    foreach (var f in typeof(AssetManager).GetFields(Inst))
                    {
                        if (f.FieldType == typeof(List<Color>)
                            && f.Name.ToLowerInvariant().Contains("color"))
                        {
                            _colorList = f;
                            break;
                        }
                    }
                }

                // Report adds the label to missing when the member is null, and otherwise logs the
                // resolved declaring type and name through Plugin.Debug.
                Report("camera transform", _camTransform, missing);
                Report("camera position", _camPosition, missing);
                Report("camera rotation", _camRotation, missing);
                Report("rotation delta", _rotationDelta, missing);
                Report("set colour method", _setColor, missing);
                Report("colour list", _colorList, missing);
            }
            catch (Exception e)
            {
                // If a lookup throws, the Report calls after it never run, so members not yet
                // reported are absent from missing and produce no warning.
                Plugin.Log.LogWarning($"GameShim lookup failed: {e.Message}");
            }

            // With a localCamera field the camera members are not needed; with
            // PlayerCosmetics the colour members are not needed.
            if (typeof(PlayerAvatar).GetField("localCamera", Inst) != null)
                missing.RemoveAll(m => m.StartsWith("camera") || m == "rotation delta");
            // CosmeticsType caches its answer, so this call also primes it for the later colour
            // methods.
            if (CosmeticsType() != null)
                missing.RemoveAll(m => m == "set colour method" || m == "colour list");

            // The dumps run only when something is still missing after pruning, so a fully matched
            // game version logs nothing extra.
            if (missing.Count > 0)
            {
                Plugin.Log.LogWarning("RepoBots: not found in this game version, using fallbacks: "
                    + string.Join(", ", missing) + ". Bots still work; some visuals (where they look, "
                    + "their colour) may be off.");
                DumpCandidates();
                DumpSyncMap();
                DumpObservers();
                DumpCosmetics();
            }
        }

        // Every member that PlayerAvatar.OnPhotonSerializeView reads or writes,
        // tagged with its declaring type.
        private static void DumpSyncMap()
        {
            try
            {
                // Looked up by name alone, with non-public instance methods included.
                var ser = typeof(PlayerAvatar).GetMethod("OnPhotonSerializeView", Inst);
                if (ser == null)
                {
                    Plugin.Log.LogInfo("RepoBots sync map: PlayerAvatar.OnPhotonSerializeView not found.");
                    return;
                }
                var sb = new StringBuilder("RepoBots sync map (send this line too): ");
                var seen = new HashSet<string>();
                // Each field becomes "DeclaringType.Name:FieldTypeName". A field with a null
                // declaring type still gets an entry that starts with a bare dot.
                foreach (MemberInfo m in Compat.MembersUsedBy(ser))
                {
                    string entry = null;
                    var f = m as FieldInfo;
                    if (f != null)
                    {
                        entry = f.DeclaringType?.Name + "." + f.Name + ":" + f.FieldType.Name;
                    }
                    else if (m is MethodInfo mi)
                    {
                        // only calls on the stream and on the basic value types, no operators
                        var owner = mi.DeclaringType?.Name ?? "";
                        // A method with a null declaring type gets an empty owner, so it is always
                        // skipped here.
                        if ((owner != "PhotonStream" && owner != "Object" && owner != "Vector3"
                            && owner != "Quaternion") || mi.Name.StartsWith("op_")) continue;
                        entry = owner + "." + mi.Name + "()";
                    }
                    // The seen set keeps each entry once even when the method touches the same
                    // member many times; entries are separated by two spaces.
                    if (entry != null && seen.Add(entry)) sb.Append(entry).Append("  ");
                }
                Plugin.Log.LogInfo(sb.ToString());
            }
            catch (Exception e) { Plugin.Debug("Sync map failed: " + e.Message); }
        }

        /// <summary>
        /// Logs every declared instance method of PlayerCosmetics as "Name(ParamType,ParamType);"
        /// followed by every declared instance field, all on one line. Returns silently when that
        /// type is absent from the game assembly.
        /// </summary>
        private static void DumpCosmetics()
        {
            try
            {
                var t = typeof(PlayerAvatar).Assembly.GetType("PlayerCosmetics");
                if (t == null) return;
                var sb = new StringBuilder("RepoBots cosmetics API: PlayerCosmetics {");
                foreach (var m in t.GetMethods(Inst | BindingFlags.DeclaredOnly))
                {
                    var ps = new List<string>();
                    foreach (var p in m.GetParameters()) ps.Add(p.ParameterType.Name);
                    sb.Append(' ').Append(m.Name).Append('(')
                        .Append(string.Join(",", ps)).Append(");");
                }
                sb.Append(" fields:");
                foreach (var f in t.GetFields(Inst | BindingFlags.DeclaredOnly))
                {
                    sb.Append(' ').Append(f.FieldType.Name).Append(' ').Append(f.Name).Append(';');
                }
                sb.Append(" }");
                Plugin.Log.LogInfo(sb.ToString());
            }
            catch (Exception e) { Plugin.Debug("Cosmetics dump failed: " + e.Message); }
        }

        /// <summary>
        /// Returns the first field that has the wanted type and matches either an exact name, tried
        /// in array order, or the fuzzy predicate applied to the lowercased name. Returns null when
        /// nothing fits. An exact-name hit with the wrong type is passed over rather than returned.
        /// </summary>
        private static FieldInfo Find(Type type, Type fieldType, string[] exactNames,
                                      Func<string, bool> fuzzy)
        {
            foreach (var n in exactNames)
            {
                var f = type.GetField(n, Inst);
                if (f != null && f.FieldType == fieldType) return f;
            }
            // The fuzzy pass returns the first qualifying field in GetFields order.
            foreach (var f in type.GetFields(Inst))
            {
                if (f.FieldType == fieldType && fuzzy(f.Name.ToLowerInvariant())) return f;
            }
            return null;
        }

        private static void Report(string what, MemberInfo member, List<string> missing)
        {
            if (member == null) missing.Add(what);
            else Plugin.Debug($"GameShim: {what} = {member.DeclaringType?.Name}.{member.Name}");
        }

        // Only printed when something was missing, so the right names can be sent back.
        private static void DumpCandidates()
        {
            try
            {
                // Kept to one log line: Transform, Vector3 and Quaternion fields, float fields
                // named with rot, cam or delta, avatar methods about colour or cosmetics, and
                // AssetManager colour fields.
                var sb = new System.Text.StringBuilder(
                    "RepoBots field candidates (send this line to the mod author): PlayerAvatar {");
                foreach (var f in typeof(PlayerAvatar).GetFields(Inst))
                {
                    var t = f.FieldType;
                    string n = f.Name.ToLowerInvariant();
                    bool interesting = t == typeof(Transform) || t == typeof(Vector3) || t == typeof(Quaternion)
                        || (t == typeof(float) && (n.Contains("rot") || n.Contains("cam") || n.Contains("delta")));
                    if (interesting) sb.Append(' ').Append(t.Name).Append(' ').Append(f.Name).Append(';');
                }
                sb.Append(" } PlayerAvatar methods {");
                foreach (var m in typeof(PlayerAvatar).GetMethods(Inst | BindingFlags.DeclaredOnly))
                {
                    string n = m.Name.ToLowerInvariant();
                    if (n.Contains("color") || n.Contains("colour") || n.Contains("cosmetic"))
                        sb.Append(' ').Append(m.Name).Append(';');
                }
                sb.Append(" } AssetManager {");
                foreach (var f in typeof(AssetManager).GetFields(Inst))
                {
                    if (f.Name.ToLowerInvariant().Contains("color"))
                        sb.Append(' ').Append(f.FieldType.Name).Append(' ').Append(f.Name).Append(';');
                }
                sb.Append(" }");
                Plugin.Log.LogInfo(sb.ToString());
            }
            catch (Exception e) { Plugin.Debug("Candidate dump failed: " + e.Message); }
        }

        // ----- camera -----

        // Head transform in preference order: the localCamera component, the camera
        // transform field, the vision target, and finally the avatar itself.
        internal static Transform LookTransform(PlayerAvatar a)
        {
            // Unity's overloaded bool test makes a destroyed avatar return null too, not just a
            // null reference.
            if (!a) return null;
            // A live localCamera component takes precedence over every field resolved in Init.
            var plc = Refl.Get<Component>(a, "localCamera", null);
            if (plc) return plc.transform;
            if (_camTransform != null)
            {
                // The stored value must be a live Transform. A destroyed one fails the Unity bool
                // test and falls through, and exceptions from GetValue are swallowed.
                try { if (_camTransform.GetValue(a) is Transform t && t) return t; }
                catch (Exception) { }
            }
            // The vision transform is used only when both the target and its transform are alive;
            // otherwise the avatar's own transform is returned.
            return (a.PlayerVisionTarget && a.PlayerVisionTarget.VisionTransform)
                ? a.PlayerVisionTarget.VisionTransform
                : a.transform;
        }

        /// <summary>
        /// Writes a bot's look pose into each known sink: the camera position and rotation fields,
        /// the rotation delta, the camera transform, the vision target and the local camera
        /// component. A sink is skipped when its member did not resolve.
        /// </summary>
        internal static void SetLook(PlayerAvatar a, Vector3 position, Quaternion rotation,
                                     Quaternion previousBodyRotation, Quaternion bodyRotation,
                                     bool crouching, bool crawling)
        {
            if (_camPosition != null) _camPosition.SetValue(a, position);
            if (_camRotation != null) _camRotation.SetValue(a, rotation);
            // Stores the angle in degrees between the two body rotations; for example, a 90 degree
            // turn about the up axis between the previous and current rotation stores 90.
            if (_rotationDelta != null)
                _rotationDelta.SetValue(a, Quaternion.Angle(previousBodyRotation, bodyRotation));
            // The camera transform is moved only as a fallback, when either dedicated field is
            // missing. If just one is missing, both position and rotation are still written to the
            // transform.
            if (_camTransform != null && (_camPosition == null || _camRotation == null))
            {
                if (_camTransform.GetValue(a) is Transform t && t)
                {
                    t.position = position;
                    t.rotation = rotation;
                }
            }
            // These two run on every call, whichever camera fields above were found.
            SetVisionTarget(a, rotation, crouching, crawling);
            SetLocalCamera(a, position, rotation);
        }

        // ----- the rest of the game-side surface, by name -----

        // The avatar's local camera component keeps its own client position and rotation.
        private static FieldInfo _lcPos, _lcRot;
        /// <summary>
        /// The lookup and warning happen on the first call that finds a localCamera component. Its
        /// fields are taken from that component's runtime type and reused for every later avatar.
        /// </summary>
        private static bool _lcLooked;

        private static void SetLocalCamera(PlayerAvatar a, Vector3 position, Quaternion rotation)
        {
            var plc = Refl.Get<Component>(a, "localCamera", null);
            if (!plc) return;
            if (!_lcLooked)
            {
                _lcLooked = true;
                _lcPos = Refl.Field(plc.GetType(), "clientPosition");
                _lcRot = Refl.Field(plc.GetType(), "clientRotation");
                if (_lcPos == null || _lcRot == null)
                    Plugin.Log.LogWarning("PlayerLocalCamera changed - bots' head direction / held object rotation may be off.");
            }
            // Errors from SetValue, such as a field whose type does not accept the given value,
            // are swallowed so one bad field does not stop the caller.
            try
            {
                if (_lcPos != null) _lcPos.SetValue(plc, position);
                if (_lcRot != null) _lcRot.SetValue(plc, rotation);
            }
            catch (Exception) { }
        }

        // The vision target carries the eyes' height and the rotation the enemy AI
        // looks towards.
        private static FieldInfo _vtTargetPos, _vtTargetRot, _vtStand, _vtCrouch, _vtCrawl;
        /// <summary>
        /// Guards the one-time field lookup; absent fields stay null and their writes are skipped
        /// on every call.
        /// </summary>
        private static bool _vtLooked;

        private static void SetVisionTarget(PlayerAvatar a, Quaternion rotation, bool crouching, bool crawling)
        {
            var target = a.PlayerVisionTarget;
            if (!target) return;
            if (!_vtLooked)
            {
                _vtLooked = true;
                var t = typeof(PlayerVisionTarget);
                _vtTargetPos = t.GetField("TargetPosition", Inst);
                _vtTargetRot = t.GetField("TargetRotation", Inst);
                _vtStand = t.GetField("StandPosition", Inst);
                _vtCrouch = t.GetField("CrouchPosition", Inst);
                _vtCrawl = t.GetField("CrawlPosition", Inst);
                // wrong types are treated as absent rather than crashing in SetValue
                if (_vtTargetPos?.FieldType != typeof(float)) _vtTargetPos = null;
                if (_vtTargetRot?.FieldType != typeof(Quaternion)) _vtTargetRot = null;
                // Only the two target fields trigger the warning; a missing stand, crouch or crawl
                // field just leaves the height unchanged for that posture.
                if (_vtTargetPos == null || _vtTargetRot == null)
                    Plugin.Log.LogWarning("PlayerVisionTarget changed in this game version - bots' head height / look direction may be off.");
            }
            // The rotation is written on every call, even when the height field is absent.
            if (_vtTargetRot != null) _vtTargetRot.SetValue(target, rotation);
            if (_vtTargetPos != null)
            {
                // Crawling wins over crouching: crawling and crouching both true picks
                // CrawlPosition, and both false picks StandPosition.
                var offset = crawling ? _vtCrawl : crouching ? _vtCrouch : _vtStand;
                // A missing or non-float offset leaves TargetPosition as it was.
                if (offset != null && offset.GetValue(target) is float f)
                    _vtTargetPos.SetValue(target, f);
            }
        }

        // Gives the avatar a spectate point that follows the bot at head height.
        private static FieldInfo _spectatePoint;
        /// <summary>
        /// Guards the one-time spectatePoint lookup and its warning.
        /// </summary>
        private static bool _spectateLooked;

        /// <summary>
        /// Each call creates a new child GameObject and stores its transform in the avatar's
        /// spectatePoint, replacing whatever was there. Returns null when the field is missing, is
        /// not a Transform, or the avatar is dead.
        /// </summary>
        internal static Transform TakeOverSpectatePoint(PlayerAvatar a)
        {
            if (!_spectateLooked)
            {
                _spectateLooked = true;
                _spectatePoint = typeof(PlayerAvatar).GetField("spectatePoint", Inst);
                if (_spectatePoint == null || _spectatePoint.FieldType != typeof(Transform))
                {
                    _spectatePoint = null;
                    Plugin.Log.LogWarning("PlayerAvatar.spectatePoint not found - spectating a bot may look at its feet.");
                }
            }
            if (_spectatePoint == null || !a) return null;
            var go = new GameObject("RepoBots.SpectatePoint");
            // Parented without keeping world position and then placed 1.45 units up in the
            // avatar's local space, so it follows the avatar as it moves and turns.
            go.transform.SetParent(a.transform, false);
            go.transform.localPosition = Vector3.up * 1.45f;
            _spectatePoint.SetValue(a, go.transform);
            return go.transform;
        }

        // Fields serialized by every other Player* observable in the game assembly.
        private static void DumpObservers()
        {
            try
            {
                // Only types that implement IPunObservable, have names starting with "Player" and
                // declare their own OnPhotonSerializeView are listed. PlayerAvatar is excluded
                // because DumpSyncMap already covers it.
                var root = typeof(Photon.Pun.IPunObservable);
                foreach (var t in typeof(PlayerAvatar).Assembly.GetTypes())
                {
                    if (t == typeof(PlayerAvatar) || !root.IsAssignableFrom(t)) continue;
                    if (!t.Name.StartsWith("Player")) continue;
                    var ser = t.GetMethod("OnPhotonSerializeView",
                        BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
                    if (ser == null) continue;
                    var sb = new StringBuilder("RepoBots sync map " + t.Name + ": ");
                    var seen = new HashSet<string>();
                    foreach (MemberInfo m in Compat.MembersUsedBy(ser))
                    {
                        // Deduplicated by field name alone, so same-named fields on different
                        // declaring types appear once. Methods are not listed here.
                        if (m is FieldInfo f && seen.Add(f.Name))
                            sb.Append(f.DeclaringType?.Name + "." + f.Name + ":" + f.FieldType.Name + "  ");
                    }
                    Plugin.Log.LogInfo(sb.ToString());
                }
            }
            catch (Exception e) { Plugin.Debug("Observer dump failed: " + e.Message); }
        }

        // Every photon view under the bot's root with the type names of its observed components.
        internal static string ViewsSummary(PlayerAvatar a)
        {
            // Returns one token per PhotonView under the avatar's root, inactive objects included,
            // as "objectName#viewId[ObservedType,...]". Destroyed observed entries print as
            // "null", and a dead avatar gives an empty string.
            if (!a) return "";
            var parts = new List<string>();
            try
            {
                foreach (var v in a.transform.root.GetComponentsInChildren<Photon.Pun.PhotonView>(true))
                {
                    var obs = new List<string>();
                    if (v.ObservedComponents != null)
                        foreach (var c in v.ObservedComponents)
                            obs.Add(c ? c.GetType().Name : "null");
                    parts.Add($"{v.gameObject.name}#{v.ViewID}[{string.Join(",", obs)}]");
                }
            }
            catch (Exception e) { parts.Add("error " + e.Message); }
            return string.Join(" ", parts);
        }

        // Not present in every game version.
        private static Type _cosmeticsType;
        private static bool _cosmeticsLooked;

        /// <summary>
        /// Looked up once by name in the game assembly. A null result is cached too, so an absent
        /// type is never searched for again.
        /// </summary>
        private static Type CosmeticsType()
        {
            if (!_cosmeticsLooked)
            {
                _cosmeticsLooked = true;
                _cosmeticsType = typeof(PlayerAvatar).Assembly.GetType("PlayerCosmetics");
            }
            return _cosmeticsType;
        }

        private static List<Component> CosmeticsOn(PlayerAvatar a)
        {
            var list = new List<Component>();
            var t = CosmeticsType();
            if (t == null || !a) return list;
            // Searches from the avatar's root, inactive children included, so components anywhere
            // in that hierarchy are returned.
            list.AddRange(a.transform.root.GetComponentsInChildren(t, true));
            return list;
        }

        // Number of colour parts, taken from the local player's equipped colours
        // array; 1 when it can't be read.
        private static int HostColorPartCount()
        {
            // Reads the local player's PlayerAvatar.instance, not the bot's, and takes the first
            // cosmetics component with a non-empty colorsEquipped array. No such array, or any
            // exception, gives 1.
            try
            {
                var arrField = CosmeticsType()?.GetField("colorsEquipped", Inst);
                if (arrField != null && PlayerAvatar.instance)
                {
                    foreach (var c in CosmeticsOn(PlayerAvatar.instance))
                        if (arrField.GetValue(c) is int[] a && a.Length > 0) return a.Length;
                }
            }
            catch (Exception) { }
            return 1;
        }

        // Sends the bot's cosmetics and colour through the PlayerCosmetics RPCs.
        // Returns true if a colour RPC was sent on any cosmetics component.
        internal static bool SetCosmeticColor(BotInfo info, List<Photon.Pun.PhotonView> botViews, bool buffered = true)
        {
            var t = CosmeticsType();
            if (t == null || !info?.Avatar) return false;
            // Becomes true only when a colour RPC reports success on some component; the cosmetics
            // setup RPC alone does not count.
            bool ok = false;
            foreach (var c in CosmeticsOn(info.Avatar))
            {
                Photon.Pun.PhotonView viewTarget = null;
                // The photonView field is preferred and the component's own PhotonView is the
                // fallback; a component with neither is skipped.
                var viewField = t.GetField("photonView", Inst);
                if (viewField != null) viewTarget = viewField.GetValue(c) as Photon.Pun.PhotonView;
                if (!viewTarget) viewTarget = c.GetComponent<Photon.Pun.PhotonView>();
                if (!viewTarget) continue;
                // AllBuffered keeps the RPC in Photon's room buffer, so players who join later
                // also receive it; All reaches only current players.
                var target = buffered ? Photon.Pun.RpcTarget.AllBuffered : Photon.Pun.RpcTarget.All;
                // Only send RPCs the type declares.
                if (SafeRpc.WireTypes(t, "SetupCosmeticsRPC") != null)
                    SafeRpc.Send(viewTarget, t, "SetupCosmeticsRPC", target, info.Cosmetics ?? new int[0], false);
                // Every colour part gets the same index: with 3 parts and ColorIndex 5, the array
                // sent is [5,5,5]. The part count comes from the local player's array, not the
                // bot's.
                int parts = HostColorPartCount();
                var arr = new int[parts];
                for (int i = 0; i < parts; i++) arr[i] = info.ColorIndex;
                bool any = false;
                // Both colour RPCs are tried when declared, and |= keeps going after the first
                // success, so both may be sent.
                if (SafeRpc.WireTypes(t, "SetupColorsRPC") != null)
                    any |= SafeRpc.Send(viewTarget, t, "SetupColorsRPC", target, arr);
                if (SafeRpc.WireTypes(t, "SetupColorsAllRPC") != null)
                    any |= SafeRpc.Send(viewTarget, t, "SetupColorsAllRPC", target, info.ColorIndex);
                if (any)
                {
                    ok = true;
                    Plugin.Debug($"Set {info.Name}'s colour to {info.ColorIndex} ({parts} parts) via cosmetics (view {viewTarget.ViewID}).");
                }
            }
            return ok;
        }

        // A colour count for the bot editor: the first colour list with more than one
        // entry on a known singleton that isn't the equipped-indices array or the
        // material palette; otherwise the highest equipped index plus one.
        internal static int CosmeticColorCountGuess()
        {
            try
            {
                // Singletons are tried in this order, and the first qualifying list ends the
                // search.
                var singletonNames = new[] { "MetaManager", "DataDirector", "AssetManager", "PlayerCosmetics" };
                foreach (var tn in singletonNames)
                {
                    var t = typeof(PlayerAvatar).Assembly.GetType(tn);
                    if (t == null) continue;
                    object inst = null;
                    var instanceField = t.GetField("instance", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                    if (instanceField != null) inst = instanceField.GetValue(null);
                    foreach (var f in t.GetFields(Inst | BindingFlags.Static))
                    {
                        string n = f.Name.ToLowerInvariant();
                        // Only IList-typed fields are considered. The element type is the array
                        // element type or the first generic argument, and null otherwise.
                        if (!typeof(IList).IsAssignableFrom(f.FieldType)) continue;
                        var et = f.FieldType.IsArray ? f.FieldType.GetElementType()
                            : f.FieldType.IsGenericType ? f.FieldType.GetGenericArguments()[0] : null;
                        bool mentionsColor = n.Contains("color") || (et != null && et.Name.ToLowerInvariant().Contains("color"));
                        // A field qualifies when its name or element type mentions color, its name
                        // has neither "equipped" nor "material", and its elements are not int.
                        if (!mentionsColor || n.Contains("equipped") || n.Contains("material") || et == typeof(int)) continue;
                        object target = f.IsStatic ? null : inst;
                        // Instance fields need a non-null static "instance" on the same type;
                        // otherwise they are skipped.
                        if (!f.IsStatic && target == null) continue;
                        // Lists of zero or one entry are ignored, so a one-colour list does not
                        // end the search.
                        if (f.GetValue(target) is IList list && list.Count > 1)
                        {
                            Plugin.Log.LogInfo($"RepoBots: {list.Count} body colours (from {tn}.{f.Name}).");
                            return list.Count;
                        }
                    }
                }
                // Fallback: equipped indices [2,7,4] give 7 + 1 = 8. With no local avatar or no
                // readable array the result is 1, as it is after any exception.
                int top = 0;
                if (PlayerAvatar.instance)
                {
                    var arrField = CosmeticsType()?.GetField("colorsEquipped", Inst);
                    foreach (var c in CosmeticsOn(PlayerAvatar.instance))
                    {
                        if (arrField?.GetValue(c) is int[] a) foreach (var v in a) top = Math.Max(top, v);
                    }
                }
                return top + 1;
            }
            catch (Exception e) { Plugin.Debug("Colour count guess failed: " + e.Message); return 1; }
        }

        /// <summary>
        /// Builds one debug line, "objectName(setup value, colours [..])" per cosmetics component,
        /// with "?" for unreadable fields and "none found" when the avatar has none.
        /// </summary>
        internal static string CosmeticsState(PlayerAvatar a)
        {
            try
            {
                var t = CosmeticsType();
                if (t == null) return "cosmetics: n/a";
                var parts = new List<string>();
                var setupF = t.GetField("firstSetup", Inst);
                var arrField = t.GetField("colorsEquipped", Inst);
                foreach (var c in CosmeticsOn(a))
                {
                    string setup = setupF != null ? setupF.GetValue(c)?.ToString() : "?";
                    string arr = arrField != null && arrField.GetValue(c) is int[] ia
                        ? "[" + string.Join(",", ia) + "]" : "?";
                    parts.Add(c.gameObject.name + "(setup " + setup + ", colours " + arr + ")");
                }
                return "cosmetics: " + (parts.Count == 0 ? "none found" : string.Join(" ", parts));
            }
            catch (Exception e) { return "cosmetics: error " + e.Message; }
        }

        // ----- game-state bools by name -----
        private static readonly Dictionary<string, MethodInfo> RunChecks = new Dictionary<string, MethodInfo>();

        /// <summary>
        /// Caches the MethodInfo per name, including null for a method that is missing, takes
        /// parameters or does not return bool, so failed lookups are not repeated. Each of those
        /// cases, and a thrown invocation, gives false.
        /// </summary>
        internal static bool RunIs(string method)
        {
            if (!RunChecks.TryGetValue(method, out var m))
            {
                m = typeof(SemiFunc).GetMethod(method, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static,
                    null, Type.EmptyTypes, null);
                if (m != null && m.ReturnType != typeof(bool)) m = null;
                RunChecks[method] = m;
            }
            if (m == null) return false;
            try { return (bool)m.Invoke(null, null); }
            catch (Exception) { return false; }
        }

        // Lobby menu, lobby or shop.
        internal static bool InLobbyArea => RunIs("RunIsLobbyMenu") || RunIs("RunIsLobby") || RunIs("RunIsShop");

        /// <summary>
        /// Returns false only when the method did not resolve or the avatar is dead; exceptions
        /// from Invoke are not caught here.
        /// </summary>
        internal static bool SetColor(PlayerAvatar a, int index)
        {
            if (_setColor == null || !a) return false;
            _setColor.Invoke(a, new object[] { index });
            return true;
        }

        /// <summary>
        /// Returns 0 when the list field did not resolve, AssetManager.instance is dead, or the
        /// value is not an IList.
        /// </summary>
        internal static int ColorCount()
        {
            if (_colorList == null || !AssetManager.instance) return 0;
            var list = _colorList.GetValue(AssetManager.instance) as IList;
            return list != null ? list.Count : 0;
        }
    }
}
