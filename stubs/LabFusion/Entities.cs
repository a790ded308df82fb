// Stand-in for LabFusion (Epic build; not the real library): networked entities, player reps, props, poses, voice, despawns.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.Pool;
using LabFusion.Marrow.Extenders;
using LabFusion.Network;
using LabFusion.Network.Serialization;
using LabFusion.Player;
using LabFusion.Voice;

namespace LabFusion.Entities
{
    public enum EntitySource { Player, Mod }

    public class NetworkEntity
    {
        internal readonly List<EntityExtender> Extenders = new List<EntityExtender>();
        public ushort ID { get; internal set; }
        public PlayerID OwnerID { get; internal set; }
        public bool HasOwner => OwnerID != null;
        public bool IsOwner => OwnerID != null && OwnerID.IsMe;
        public bool IsOwnerLocked { get; }
        public T GetExtender<T>() where T : class => Extenders.OfType<T>().FirstOrDefault();
    }

    public class EntityIDList<T> where T : class
    {
        private readonly Dictionary<ushort, T> byID = new Dictionary<ushort, T>();
        public Dictionary<T, ushort> EntityIDLookup { get; } = new Dictionary<T, ushort>();
        public T GetEntity(ushort id) => byID.TryGetValue(id, out T e) ? e : null;
        public bool HasEntity(ushort id) => byID.ContainsKey(id);
        internal void Add(ushort id, T entity) { byID[id] = entity; EntityIDLookup[entity] = id; }
        internal void Remove(T entity) { if (EntityIDLookup.Remove(entity, out ushort id)) byID.Remove(id); }
    }

    public class EntityIDManager
    {
        public EntityIDList<NetworkEntity> RegisteredEntities { get; } = new EntityIDList<NetworkEntity>();
    }

    public static class NetworkEntityManager
    {
        public static EntityIDManager IDManager { get; } = new EntityIDManager();

        // Any despawn of a networked poolee (by Fusion or by the game) ends its entity.
        static NetworkEntityManager() { Poolee.Despawned += OnDespawned; }

        internal static NetworkEntity Register(ushort id, PlayerID owner, params EntityExtender[] extenders)
        {
            var entity = new NetworkEntity { ID = id, OwnerID = owner };
            foreach (EntityExtender x in extenders) { x.NetworkEntity = entity; entity.Extenders.Add(x); }
            IDManager.RegisteredEntities.Add(id, entity);
            return entity;
        }

        internal static NetworkEntity RegisterProp(ushort id, PlayerID owner, Poolee poolee)
        {
            NetworkEntity entity = Register(id, owner, new PooleeExtender(poolee), new NetworkProp());
            PooleeExtender.Cache.Add(poolee, entity);
            return entity;
        }

        internal static void Unregister(NetworkEntity entity)
        {
            IDManager.RegisteredEntities.Remove(entity);
            Poolee poolee = entity.GetExtender<PooleeExtender>()?.Component;
            if (poolee != null) PooleeExtender.Cache.Remove(poolee);
        }

        private static void OnDespawned(Poolee poolee)
        {
            if (!PooleeExtender.Cache.TryGet(poolee, out NetworkEntity entity)) return;
            Unregister(entity);
            FusionHost.Log("despawned #" + entity.ID + " " + poolee.SpawnableCrate?.Barcode.ID + " (owner " + FusionHost.Who(entity.OwnerID?.SmallID) + ")");
        }
    }

    public abstract class EntityExtender
    {
        public NetworkEntity NetworkEntity { get; internal set; }
    }

    public static class NetworkPlayerManager
    {
        public static bool TryGetPlayer(byte smallID, out NetworkPlayer player)
        {
            player = IDManagerPlayers().FirstOrDefault(p => p.PlayerID.SmallID == smallID);
            return player != null;
        }

        internal static IEnumerable<NetworkPlayer> IDManagerPlayers() =>
            NetworkEntityManager.IDManager.RegisteredEntities.EntityIDLookup.Keys.Select(e => e.GetExtender<NetworkPlayer>()).Where(p => p != null);
    }

    public class RigRefs
    {
        internal RigRefs(RigManager rig) { RigManager = rig; }
        public RigManager RigManager { get; }
        public Transform Head => RigManager.physicsRig.m_head;
        public Hand LeftHand => RigManager.physicsRig.leftHand;
        public Hand RightHand => RigManager.physicsRig.rightHand;
    }

    public class AvatarSetter
    {
        public string AvatarBarcode { get; internal set; } = "c3534c5a-94b2-40a4-912a-24a8506f6c79";
    }

    public class PlayerGrabber
    {
        private readonly NetworkPlayer player;
        internal PlayerGrabber(NetworkPlayer player) { this.player = player; }

        // Lets go of whatever that hand of the player holds.
        public void Detach(Handedness handedness)
        {
            Hand hand = !player.HasRig ? null : handedness == Handedness.LEFT ? player.RigRefs.LeftHand : player.RigRefs.RightHand;
            if (hand == null) return;
            hand.DetachObject();
            FusionHost.Log("grab released: " + FusionHost.Who(player.PlayerID.SmallID) + " " + handedness + " hand");
        }
    }

    public class NetworkPlayer : EntityExtender
    {
        private readonly RigManager rig;
        private RigRefs refs;
        private RigVoiceSource voice;

        internal NetworkPlayer(PlayerID id, RigManager rig)
        {
            PlayerID = id;
            this.rig = rig;
            Grabber = new PlayerGrabber(this);
        }

        public PlayerID PlayerID { get; }
        // The local player's rig is whatever the game has at the time.
        public RigRefs RigRefs => refs ?? ((rig ?? (PlayerID.IsMe ? FusionHost.LocalRig : null)) is RigManager r ? refs = new RigRefs(r) : null);
        public bool HasRig => RigRefs != null && RigRefs.RigManager != null;
        public RigPose RigPose { get; internal set; }
        public AvatarSetter AvatarSetter { get; } = new AvatarSetter();
        public PlayerGrabber Grabber { get; }
        internal RigVoiceSource Voice => voice ?? (HasRig ? voice = new RigVoiceSource(this) : null);

        public float DistanceSqr
        {
            get
            {
                Transform me = FusionHost.LocalRig != null ? FusionHost.LocalRig.physicsRig.m_head : null;
                return HasRig ? (RigRefs.Head.position - (me != null ? me.position : Vector3.zero)).sqrMagnitude : 0f;
            }
        }

        // Out of sight range (more than 150 m away).
        public bool IsCulled => !PlayerID.IsMe && DistanceSqr > 150f * 150f;

        // Takes the synced pose: health, and the pelvis pose of the rig (the body, its hands and what they hold turn with it).
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnReceivePose(RigPose pose)
        {
            RigPose = pose;
            if (!HasRig || pose?.PelvisPose == null) return;
            Transform root = RigRefs.RigManager.transform;
            Quaternion q = pose.PelvisPose.Rotation;
            if (q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w > 0.5f) root.rotation = q;
            root.position += pose.PelvisPose.Position - RigRefs.RigManager.physicsRig.m_pelvis.position;
        }
    }

    public class NetworkProp : EntityExtender
    {
        internal EntityPose Pose { get; private set; }

        // Moves the prop to its first body's pose.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnReceivePose(EntityPose pose)
        {
            Pose = pose;
            Poolee poolee = NetworkEntity?.GetExtender<PooleeExtender>()?.Component;
            BodyPose body = pose?.Bodies?.FirstOrDefault();
            if (poolee == null || body == null) return;
            poolee.transform.position = body.Position;
            poolee.transform.rotation = body.Rotation;
            Rigidbody rb = poolee.GetComponent<Rigidbody>();
            if (rb != null) { rb.velocity = body.Velocity; rb.angularVelocity = body.AngularVelocity; }
        }
    }

    public class BodyPose : INetSerializable
    {
        public Vector3 Position;
        public Quaternion Rotation = Quaternion.identity;
        public Vector3 Velocity;
        public Vector3 AngularVelocity;

        public void Serialize(INetSerializer serializer)
        {
            serializer.SerializeValue(ref Position);
            serializer.SerializeValue(ref Rotation);
            serializer.SerializeValue(ref Velocity);
            serializer.SerializeValue(ref AngularVelocity);
        }
    }

    public class RigPose : INetSerializable
    {
        public float Health = 100f, MaxHealth = 100f;
        public BodyPose PelvisPose = new BodyPose();
        public float CrouchTarget, FeetOffset;
        public Quaternion TrackedPlayspaceExpanded = Quaternion.identity;

        // Reads the local rig before the pose is sent.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ReadSkeleton(RigManager rig)
        {
            if (rig == null) return;
            PelvisPose.Position = rig.physicsRig.m_pelvis.position;
            PelvisPose.Rotation = rig.physicsRig.m_pelvis.rotation;
            Rigidbody rb = rig.physicsRig.m_pelvis.GetComponent<Rigidbody>();
            PelvisPose.Velocity = rb != null ? rb.velocity : Vector3.zero;
            PelvisPose.AngularVelocity = rb != null ? rb.angularVelocity : Vector3.zero;
            if (rig.health != null) MaxHealth = Health = rig.health.max_Health;
        }

        public void Serialize(INetSerializer serializer)
        {
            serializer.SerializeValue(ref Health);
            serializer.SerializeValue(ref MaxHealth);
            serializer.SerializeValue(ref PelvisPose);
            serializer.SerializeValue(ref CrouchTarget);
            serializer.SerializeValue(ref FeetOffset);
            serializer.SerializeValue(ref TrackedPlayspaceExpanded);
        }
    }

    public class EntityPose : INetSerializable
    {
        public BodyPose[] Bodies = { new BodyPose() };
        public void Serialize(INetSerializer serializer) => serializer.SerializeArray(ref Bodies);
    }

    public class RigVoiceSource
    {
        private readonly NetworkPlayer player;

        internal RigVoiceSource(NetworkPlayer player)
        {
            this.player = player;
            GameObject head = player.RigRefs.Head.gameObject;
            VoiceSource = new VoiceSource { ID = player.PlayerID.SmallID, AudioSource = head.AddComponent<AudioSource>() };
            LowPassFilter = head.AddComponent<AudioLowPassFilter>();
        }

        public VoiceSource VoiceSource { get; }
        public AudioLowPassFilter LowPassFilter { get; }

        // Proximity voice: 3D sound, muffled with distance and silent past 30 m.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateVoiceSource(bool talking)
        {
            float d = Mathf.Sqrt(player.DistanceSqr);
            VoiceSource.AudioSource.spatialBlend = 1f;
            VoiceSource.Muted = !talking || d > 30f;
            LowPassFilter.cutoffFrequency = Mathf.Lerp(22000f, 1000f, Mathf.InverseLerp(5f, 30f, d));
        }
    }

    public class ComponentCache<TComponent, TValue> where TComponent : class where TValue : class
    {
        private readonly Dictionary<TComponent, TValue> map = new Dictionary<TComponent, TValue>();
        public bool TryGet(TComponent component, out TValue value) { value = null; return component != null && map.TryGetValue(component, out value); }
        internal void Add(TComponent component, TValue value) => map[component] = value;
        internal void Remove(TComponent component) => map.Remove(component);
    }
}

namespace LabFusion.Marrow.Extenders
{
    using LabFusion.Entities;

    public class EntityComponentExtender<T> : EntityExtender where T : class
    {
        public T Component { get; protected set; }
    }

    public class PooleeExtender : EntityComponentExtender<Poolee>
    {
        public static ComponentCache<Poolee, NetworkEntity> Cache { get; } = new ComponentCache<Poolee, NetworkEntity>();

        internal PooleeExtender(Poolee poolee) { Component = poolee; }
    }

    public class CircuitSocketExtender : EntityComponentExtender<Transform> { }
}

namespace LabFusion.Voice
{
    public class VoiceSource
    {
        public int ID { get; internal set; }
        public AudioSource AudioSource { get; internal set; }
        public bool Muted { get; set; }
    }
}

namespace LabFusion.Utilities
{
    using LabFusion.Entities;

    public static class PooleeUtilities
    {
        // Host: every networked prop goes back to its pool.
        public static void DespawnAll()
        {
            if (!NetworkInfo.IsHost) { FusionHost.Log("DespawnAll refused: you are not the host"); return; }
            var props = NetworkEntityManager.IDManager.RegisteredEntities.EntityIDLookup.Keys
                .Select(e => e.GetExtender<PooleeExtender>()?.Component).Where(p => p != null).ToList();
            foreach (Poolee p in props) p.Despawn();
            FusionHost.Log("DespawnAll: " + props.Count + " prop(s) despawned");
        }
    }
}
