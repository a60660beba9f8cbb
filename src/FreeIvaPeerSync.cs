/*
 * Shares the local player's FreeIVA interior pose with other players and shows each remote player
 * as a copied kerbal inside the active vessel. Start finds the FreeIVA types by reflection. While
 * the compatibility layer is active in flight, LateUpdate publishes the local pose about ten times
 * a second, drops silent peers and places their avatars. Receive ignores its own and out-of-order
 * packets and keeps the newest pose per owner. Each avatar copies the seated kerbal's transform
 * tree and renderers, hiding the original renderers until DestroyAvatar restores them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using KerbalTogether.Core;
using UnityEngine;

namespace KerbalTogether
{
    public sealed class FreeIvaPeerSync : MonoBehaviour
    {
        /// <summary>
        /// Set in Start and cleared in OnDestroy; while it is null the static Receive, ResetPeers
        /// and Rejected return without doing anything.
        /// </summary>
        private static FreeIvaPeerSync instance;
        public static string Status { get; private set; } = "FreeIVA peer presence: optional mod not detected.";
        /// <summary>
        /// Keyed by the packet owner's name; Receive caps it at 64 entries.
        /// </summary>
        private readonly Dictionary<string, Peer> peers = new Dictionary<string, Peer>();
        private readonly IvaPresenceTracker tracking = new IvaPresenceTracker();
        private Type addonType;
        private Type freeIvaType;
        /// <summary>
        /// Realtime value at which SendLocal may next run.
        /// </summary>
        private float nextSend;
        /// <summary>
        /// True after an active pose was published, so leaving IVA sends exactly one inactive
        /// packet rather than one every tick.
        /// </summary>
        private bool wasActive;
        /// <summary>
        /// Name of the local kerbal named by Rejected; SendLocal treats that kerbal as inactive
        /// until a different crew member becomes active.
        /// </summary>
        private string rejectedKerbal;

        private sealed class Peer
        {
            public CompatibilityPacket Packet;
            public IvaPose Pose;
            public float Seen;
            public GameObject Avatar;
            public Kerbal Template;
            public Transform Eye;
            public Quaternion EyeRelative;
            /// <summary>
            /// Original seated renderers mapped to their enabled state before the avatar hid them,
            /// so DestroyAvatar can put them back.
            /// </summary>
            public readonly Dictionary<Renderer, bool> HiddenSeat = new Dictionary<Renderer, bool>();
            /// <summary>
            /// Cloned renderers whose source name contains "helmet" or "visor", switched on or off
            /// each frame from the pose's Helmet flag.
            /// </summary>
            public readonly List<Renderer> HelmetRenderers = new List<Renderer>();
        }

        private void Start()
        {
            instance = this;
            addonType = LunaBridge.Find("FreeIva.KerbalIvaAddon");
            freeIvaType = LunaBridge.Find("FreeIva.FreeIva");
            // LateUpdate returns at once while addonType is null, so without the addon type
            // nothing is sent or shown.
            if (addonType != null) Status = "FreeIVA peer presence ready.";
        }

        public static void Receive(CompatibilityPacket packet)
        {
            if (instance == null || packet.Owner == GenericCompatibilityLayer.PlayerName || !IvaPose.TryRead(packet, out var pose))
                return;
            if (!instance.tracking.Accept(packet, Time.realtimeSinceStartup))
                return;
            // An inactive pose means the sender left IVA; the avatar is torn down and the peer
            // entry dropped.
            if (!pose.Active)
            {
                instance.Remove(packet.Owner);
                return;
            }
            if (!instance.peers.TryGetValue(packet.Owner, out var peer))
            {
                // New owners past 64 are ignored, but owners already stored keep updating.
                if (instance.peers.Count >= 64) return;
                peer = new Peer();
                instance.peers.Add(packet.Owner, peer);
            }
            // Stale-packet check: with a stored epoch 2 and sequence 10, a packet of epoch 2 and
            // sequence 10 or 9 is dropped, while epoch 3 and sequence 1 is accepted.
            if (peer.Packet != null &&
                (packet.Epoch < peer.Packet.Epoch || packet.Epoch == peer.Packet.Epoch && packet.Sequence <= peer.Packet.Sequence))
                return;
            // A change of vessel, part or kerbal destroys the avatar so Present rebuilds it from
            // the new template and interior.
            if (peer.Packet != null && (packet.Vessel != peer.Packet.Vessel || packet.Part != peer.Packet.Part || pose.Kerbal != peer.Pose.Kerbal))
                instance.DestroyAvatar(peer);
            peer.Packet = packet; peer.Pose = pose; peer.Seen = Time.realtimeSinceStartup;
        }

        /// <summary>
        /// Resolved again on every access through the addon's public static Instance property; null
        /// when the type or property is absent.
        /// </summary>
        private object Addon => addonType?.GetProperty("Instance", BindingFlags.Static | BindingFlags.Public)?.GetValue(null, null);

        /// <summary>
        /// Reads a public instance field first and then a property of the same name, so a field
        /// that holds null still falls through to the property lookup; a null target gives null.
        /// </summary>
        private static object Member(object target, string name)
        {
            if (target == null) return null;
            var type = target.GetType();
            var value = type.GetField(name, BindingFlags.Instance | BindingFlags.Public)?.GetValue(target);
            if (value != null) return value;
            var property = type.GetProperty(name, BindingFlags.Instance | BindingFlags.Public);
            return property?.GetValue(target, null);
        }

        private void LateUpdate()
        {
            if (addonType == null) return;
            // Outside flight or with the layer off, all peers are cleared each frame and wasActive
            // resets, so no inactive packet goes out later.
            if (!GenericCompatibilityLayer.Active || !HighLogic.LoadedSceneIsFlight) { ResetPeers(); wasActive = false; return; }
            try
            {
                if (Time.realtimeSinceStartup >= nextSend) { nextSend = Time.realtimeSinceStartup + 0.1f; SendLocal(); }
                // Iterates a copy because Remove deletes from the dictionary during the loop.
                foreach (var pair in peers.ToArray())
                {
                    if (Time.realtimeSinceStartup - pair.Value.Seen > 3f) { Remove(pair.Key); continue; }
                    Present(pair.Value);
                }
                // The tracker keeps its own timestamps, so owners it expires are removed here as
                // well as by the Seen check above.
                foreach (var expired in tracking.Expire(Time.realtimeSinceStartup, 3.0))
                    Remove(expired);
                Status = "FreeIVA: " + peers.Count + " remote interior presence(s).";
            }
            catch (Exception exception) { RealismAdapters.Report("FreeIVA presence", exception.Message); }
        }

        private void SendLocal()
        {
            var addon = Addon;
            var crew = Member(addon, "ActiveKerbal") as ProtoCrewMember;
            var part = freeIvaType.GetProperty("CurrentPart", BindingFlags.Static | BindingFlags.Public)?.GetValue(null, null) as Part;
            var camera = InternalCamera.Instance;
            var mode = CameraManager.Instance == null ? CameraManager.CameraMode.Flight : CameraManager.Instance.currentCameraMode;
            // Active only with an addon, an active kerbal, a current part with an interior model,
            // an internal camera and the IVA or Internal camera mode; without a CameraManager the
            // mode counts as Flight, which is inactive.
            bool active = addon != null && crew != null && part?.internalModel != null && camera != null &&
                (mode == CameraManager.CameraMode.IVA || mode == CameraManager.CameraMode.Internal);
            if (crew != null && rejectedKerbal != null && crew.name != rejectedKerbal) rejectedKerbal = null;
            if (crew != null && crew.name == rejectedKerbal) active = false;
            if (!active)
            {
                // The farewell packet carries a default IvaPose and no vessel or part.
                if (wasActive) GenericCompatibilityLayer.Publish(new CompatibilityPacket { Kind = CompatibilityKind.Iva, State = new IvaPose().Save() });
                wasActive = false;
                return;
            }
            var frame = part.internalModel.transform;
            // Position and rotation are taken relative to the part's interior model so a receiver
            // can place them in its own copy of that interior.
            var local = frame.InverseTransformPoint(camera.transform.position);
            var localRotation = Quaternion.Inverse(frame.rotation) * camera.transform.rotation;
            var kerbalIva = Member(addon, "KerbalIva");
            var pose = new IvaPose {
                Active = true, Buckled = (bool)(Member(addon, "buckled") ?? true),
                Helmet = (bool)(Member(kerbalIva, "WearingHelmet") ?? false), Kerbal = crew.name,
                X = local.x, Y = local.y, Z = local.z, Qx = localRotation.x, Qy = localRotation.y, Qz = localRotation.z, Qw = localRotation.w,
                Crouch = Mathf.Clamp01(Convert.ToSingle(Member(kerbalIva, "targetCrouchFraction") ?? 0f))
            };
            GenericCompatibilityLayer.Publish(new CompatibilityPacket { Kind = CompatibilityKind.Iva, Vessel = part.vessel.id, Part = part.flightID, State = pose.Save() });
            wasActive = true;
        }

        private void Present(Peer peer)
        {
            var vessel = FlightGlobals.FindVessel(peer.Packet.Vessel);
            // Avatars are shown only on the loaded active vessel and only for unbuckled poses.
            if (vessel == null || vessel != FlightGlobals.ActiveVessel || !vessel.loaded || peer.Pose.Buckled) { DestroyAvatar(peer); return; }
            var part = vessel.parts.FirstOrDefault(p => p.flightID == peer.Packet.Part);
            var crew = vessel.GetVesselCrew().FirstOrDefault(c => c.name == peer.Pose.Kerbal);
            var local = Member(Addon, "ActiveKerbal") as ProtoCrewMember;
            // No avatar when the part or the kerbal's model is missing, or when the remote pose
            // names the kerbal the local player is controlling.
            if (part?.internalModel == null || crew?.KerbalRef == null || local?.name == peer.Pose.Kerbal) { DestroyAvatar(peer); return; }
            if (peer.Avatar == null || peer.Template != crew.KerbalRef) { DestroyAvatar(peer); CreateAvatar(peer, crew.KerbalRef, part.internalModel.transform); }
            var frame = part.internalModel.transform;
            if (peer.Avatar.transform.parent != frame) peer.Avatar.transform.SetParent(frame, true);
            var target = frame.TransformPoint(new Vector3(peer.Pose.X, peer.Pose.Y, peer.Pose.Z));
            // The received rotation is the camera's; multiplying by the inverse of EyeRelative
            // turns it into a body rotation that leaves the copied eye facing the same way.
            var rotation = frame.rotation * new Quaternion(peer.Pose.Qx, peer.Pose.Qy, peer.Pose.Qz, peer.Pose.Qw) * Quaternion.Inverse(peer.EyeRelative);
            // Frame-rate independent smoothing: at 1/60 s the blend is 1 - e^-0.3, about 0.26 per
            // frame, and at 1/30 s about 0.45.
            float blend = 1f - Mathf.Exp(-18f * Time.unscaledDeltaTime);
            peer.Avatar.transform.rotation = Quaternion.Slerp(peer.Avatar.transform.rotation, rotation, blend);
            // The eye's offset from the root is subtracted so the eye, not the root, moves to the
            // received camera point.
            var eyeOffset = peer.Eye == null ? Vector3.zero : peer.Eye.position - peer.Avatar.transform.position;
            peer.Avatar.transform.position = Vector3.Lerp(peer.Avatar.transform.position, target - eyeOffset, blend);
            foreach (var helmet in peer.HelmetRenderers) if (helmet != null) helmet.enabled = peer.Pose.Helmet;
            // Keeps the seated original hidden every frame while its avatar exists.
            foreach (var renderer in peer.HiddenSeat.Keys) if (renderer != null) renderer.enabled = false;
        }

        private void CreateAvatar(Peer peer, Kerbal template, Transform frame)
        {
            // Maps each template transform to its copy so the eye, bones and renderers can be
            // found on the clone.
            var map = new Dictionary<Transform, Transform>();
            var root = CloneTransforms(template.transform, frame, map);
            root.name = "KerbalTogether IVA " + peer.Packet.Owner;
            peer.Avatar = root.gameObject; peer.Template = template;
            // Falls back to the clone's root when the template has no eye transform.
            peer.Eye = template.eyeTransform != null && map.TryGetValue(template.eyeTransform, out var mapped) ? mapped : root;
            peer.EyeRelative = template.eyeTransform == null ? Quaternion.identity : Quaternion.Inverse(template.transform.rotation) * template.eyeTransform.rotation;
            foreach (var source in template.GetComponentsInChildren<Renderer>(true))
            {
                // Every renderer's transform is in the map because CloneTransforms walks the whole
                // hierarchy, inactive children included.
                var copy = map[source.transform].gameObject;
                Renderer renderer = null;
                if (source is SkinnedMeshRenderer skinned)
                {
                    var smr = copy.AddComponent<SkinnedMeshRenderer>();
                    smr.sharedMesh = skinned.sharedMesh;
                    // Bones outside the template hierarchy become null on the copy.
                    smr.bones = skinned.bones.Select(b => b != null && map.TryGetValue(b, out var bone) ? bone : null).ToArray();
                    smr.rootBone = skinned.rootBone != null && map.TryGetValue(skinned.rootBone, out var rootBone) ? rootBone : root;
                    smr.localBounds = skinned.localBounds;
                    smr.updateWhenOffscreen = true;
                    renderer = smr;
                }
                else if (source is MeshRenderer)
                {
                    var filter = source.GetComponent<MeshFilter>();
                    if (filter != null) { copy.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh; renderer = copy.AddComponent<MeshRenderer>(); }
                }
                if (renderer == null) continue;
                renderer.sharedMaterials = source.sharedMaterials; renderer.enabled = true;
                var lowerName = source.name.ToLowerInvariant();
                if (lowerName.Contains("helmet") || lowerName.Contains("visor")) peer.HelmetRenderers.Add(renderer);
                // Only sources that produced a copy are hidden; their prior enabled state is saved
                // for DestroyAvatar.
                peer.HiddenSeat[source] = source.enabled; source.enabled = false;
            }
            // Starts at the received point with the interior's rotation; Present then smooths from
            // there.
            root.SetPositionAndRotation(frame.TransformPoint(new Vector3(peer.Pose.X, peer.Pose.Y, peer.Pose.Z)), frame.rotation);
        }

        private static Transform CloneTransforms(Transform source, Transform parent, Dictionary<Transform, Transform> map)
        {
            var target = new GameObject(source.name).transform;
            target.gameObject.layer = 16;
            target.SetParent(parent, false); target.localPosition = source.localPosition; target.localRotation = source.localRotation; target.localScale = source.localScale;
            map[source] = target;
            foreach (Transform child in source) CloneTransforms(child, target, map);
            // Activity is set after the children are cloned, matching the source's own activeSelf
            // flag.
            target.gameObject.SetActive(source.gameObject.activeSelf);
            return target;
        }

        private void DestroyAvatar(Peer peer)
        {
            // Restores each original renderer's saved state, skipping renderers destroyed in the
            // meantime.
            foreach (var pair in peer.HiddenSeat) if (pair.Key != null) pair.Key.enabled = pair.Value;
            peer.HiddenSeat.Clear();
            peer.HelmetRenderers.Clear();
            if (peer.Avatar != null) Destroy(peer.Avatar);
            peer.Avatar = null; peer.Template = null; peer.Eye = null;
        }

        private void Remove(string owner)
        {
            if (peers.TryGetValue(owner, out var peer)) { DestroyAvatar(peer); peers.Remove(owner); }
        }

        public static void ResetPeers()
        {
            if (instance == null) return;
            foreach (var peer in instance.peers.Values) instance.DestroyAvatar(peer);
            instance.peers.Clear();
            instance.tracking.Clear();
        }

        /// <summary>
        /// Shows the reason as the status, remembers the local kerbal so SendLocal stops publishing
        /// for it, and calls the addon's ReturnToSeat by reflection if such a method exists.
        /// </summary>
        public static void Rejected(string reason)
        {
            if (instance == null) return;
            Status = reason;
            var addon = instance.Addon;
            var crew = Member(addon, "ActiveKerbal") as ProtoCrewMember;
            instance.rejectedKerbal = crew?.name;
            addon?.GetType().GetMethod("ReturnToSeat")?.Invoke(addon, null);
        }

        /// <summary>
        /// Clears avatars and tracker state, and releases the static instance only if it still
        /// points here.
        /// </summary>
        private void OnDestroy() { ResetPeers(); if (instance == this) instance = null; }
    }
}
