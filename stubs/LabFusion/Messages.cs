// Stand-in for LabFusion (Epic build; not the real library): the message handlers and what each does on arrival.
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Combat;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.VFX;
using Il2CppSLZ.Marrow.Warehouse;
using LabFusion.Entities;
using LabFusion.Marrow.Extenders;
using LabFusion.Player;
using LabFusion.Preferences.Server;
using static LabFusion.Network.FusionHost;

namespace LabFusion.Network
{
    public class SpawnRequestMessage : MessageHandler
    {
        public SpawnRequestMessage() : base(typeof(SerializedSpawnData), RelayType.ToServer) { }

        // Host: the spawn gets an entity id and every player (the host too) gets the response.
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void OnHandleMessage(ReceivedMessage received)
        {
            var data = received.ReadData<SerializedSpawnData>();
            if (!NetworkInfo.IsHost) { Handled(received, "ignored: only the host spawns"); return; }
            ushort id = NextEntityID();
            Handled(received, data.Barcode + " gets entity #" + id);
            Broadcast("SpawnResponseMessage", new SpawnResponseData { OwnerID = received.Sender ?? 0, EntityID = id, SpawnData = data });
        }
    }

    public class SpawnResponseMessage : MessageHandler
    {
        public SpawnResponseMessage() : base(typeof(SpawnResponseData), RelayType.ToClients) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void OnHandleMessage(ReceivedMessage received)
        {
            var data = received.ReadData<SpawnResponseData>();
            string barcode = data.SpawnData?.Barcode;
            SpawnableCrate crate = new SpawnableCrateReference(barcode).Crate;
            if (crate == null) { Handled(received, "no crate " + Cut(barcode) + " in the warehouse: nothing spawned"); return; }
            if (NetworkEntityManager.IDManager.RegisteredEntities.HasEntity(data.EntityID)) { Handled(received, "entity #" + data.EntityID + " exists already"); return; }
            Poolee poolee = crate.Spawn(data.SpawnData.Position);
            NetworkEntityManager.RegisterProp(data.EntityID, PlayerIDManager.GetPlayerID(data.OwnerID), poolee);
            Handled(received, "spawned " + barcode + " as #" + data.EntityID + " for " + Who(data.OwnerID));
            OnSpawnFinished(data, poolee);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void OnSpawnFinished(SpawnResponseData data, Poolee poolee)
        {
            int played = SpawnEffects.Played;
            SpawnEffects.CallSpawnEffect(poolee);
            if (SpawnEffects.Played == played) Log("spawn effect of #" + data.EntityID + " not played");
        }
    }

    public class PlayerRepDamageMessage : MessageHandler
    {
        public PlayerRepDamageMessage() : base(typeof(PlayerRepDamageData), RelayType.ToTarget) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void OnHandleMessage(ReceivedMessage received)
        {
            var data = received.ReadData<PlayerRepDamageData>();
            Attack a = data.Attack?.Attack;
            // Only logs the damage and applies none to the local player, unlike LabFusion, where
            // this message hurts the targeted player.
            Handled(received, "you took " + (a != null ? a.damage : 0f) + " damage (" + data.Part + ", " + a?.attackType + ")");
        }
    }

    public class DisconnectMessage : MessageHandler
    {
        public DisconnectMessage() : base(typeof(DisconnectMessageData), RelayType.ToClients) { }

        // From the host: whoever it names leaves; when that is you, you are disconnected.
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void OnHandleMessage(ReceivedMessage received)
        {
            var data = received.ReadData<DisconnectMessageData>();
            if (NetworkInfo.IsHost) { Handled(received, "ignored: only the host disconnects players"); return; }
            PlayerID gone = PlayerIDManager.PlayerIDs.FirstOrDefault(p => p.PlatformID == data.PlatformID);
            Handled(received, gone == null ? "no player [" + data.PlatformID + "] here" : Who(gone.SmallID) + " is disconnected: " + data.Reason);
            if (gone == null) return;
            if (gone.IsMe) NetworkHelper.Disconnect(data.Reason);
            else Remove(gone, data.Reason);
        }
    }

    public class PlayerRepActionMessage : MessageHandler
    {
        public PlayerRepActionMessage() : base(typeof(PlayerRepActionData), RelayType.ToOtherClients) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void OnHandleMessage(ReceivedMessage received)
        {
            var data = received.ReadData<PlayerRepActionData>();
            if (received.Sender.HasValue && NetworkPlayerManager.TryGetPlayer(received.Sender.Value, out NetworkPlayer np) && np.RigPose != null)
            {
                if (data.Type == PlayerActionType.DEATH || data.Type == PlayerActionType.DEATH_BY_OTHER_PLAYER) np.RigPose.Health = 0f;
                if (data.Type == PlayerActionType.RESPAWN) np.RigPose.Health = np.RigPose.MaxHealth;
            }
            Handled(received, "action " + data.Type + (data.OtherPlayer.HasValue ? " with " + Who(data.OtherPlayer) : ""));
        }
    }

    public class EntityOwnershipRequestMessage : MessageHandler
    {
        public EntityOwnershipRequestMessage() : base(typeof(EntityPlayerData), RelayType.ToServer) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void OnHandleMessage(ReceivedMessage received)
        {
            var data = received.ReadData<EntityPlayerData>();
            if (!data.Entity.TryGetEntity(out NetworkEntity entity)) { Handled(received, "no entity #" + data.Entity.ID); return; }
            if (entity.IsOwnerLocked) { Handled(received, "#" + entity.ID + " is owner-locked"); return; }
            entity.OwnerID = PlayerIDManager.GetPlayerID(data.PlayerID);
            Handled(received, "owner of #" + entity.ID + " is now " + Who(data.PlayerID));
        }
    }

    public class DespawnRequestMessage : MessageHandler
    {
        public DespawnRequestMessage() : base(typeof(DespawnRequestData), RelayType.ToServer) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void OnHandleMessage(ReceivedMessage received)
        {
            var data = received.ReadData<DespawnRequestData>();
            Poolee poolee = data.Entity.TryGetEntity(out NetworkEntity entity) ? entity.GetExtender<PooleeExtender>()?.Component : null;
            Handled(received, poolee != null ? "despawn of #" + entity.ID : "no prop #" + data.Entity.ID);
            poolee?.Despawn();
        }
    }

    public class PlayerRepAvatarMessage : MessageHandler
    {
        public PlayerRepAvatarMessage() : base(typeof(PlayerRepAvatarData), RelayType.ToOtherClients) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void OnHandleMessage(ReceivedMessage received)
        {
            var data = received.ReadData<PlayerRepAvatarData>();
            if (received.Sender.HasValue && NetworkPlayerManager.TryGetPlayer(received.Sender.Value, out NetworkPlayer np))
            {
                np.AvatarSetter.AvatarBarcode = data.Barcode;
                if (np.HasRig && data.Stats != null) np.RigRefs.RigManager.avatar.height = data.Stats.height;
            }
            Handled(received, "avatar " + Cut(data.Barcode));
        }
    }

    public class SlowMoButtonMessage : MessageHandler
    {
        public SlowMoButtonMessage() : base(typeof(SlowMoButtonData), RelayType.ToOtherClients) { }

        // Everyone's time slows down (halved, down to 1/8) or speeds back up.
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void OnHandleMessage(ReceivedMessage received)
        {
            var data = received.ReadData<SlowMoButtonData>();
            Time.timeScale = data.Decrease ? Mathf.Min(1f, Time.timeScale * 2f) : Mathf.Max(0.125f, Time.timeScale / 2f);
            Handled(received, "slow-mo: time scale " + Time.timeScale);
        }
    }

    public class GamemodeTriggerResponseMessage : MessageHandler
    {
        public GamemodeTriggerResponseMessage() : base(typeof(GamemodeTriggerResponseData), RelayType.ToClients) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void OnHandleMessage(ReceivedMessage received)
        {
            var data = received.ReadData<GamemodeTriggerResponseData>();
            // Only logs the trigger, unlike LabFusion, which passes it on to the active gamemode's
            // trigger handling.
            Handled(received, "gamemode trigger " + Cut(data.TriggerName) + " = " + Cut(data.TriggerValue) + " (" + Cut(data.GamemodeBarcode) + ")");
        }
    }

    public class GamemodeMetadataSetMessage : MessageHandler
    {
        public GamemodeMetadataSetMessage() : base(typeof(GamemodeMetadataData), RelayType.ToClients) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void OnHandleMessage(ReceivedMessage received)
        {
            var data = received.ReadData<GamemodeMetadataData>();
            // Logs the key and value without storing them in any gamemode metadata, unlike
            // LabFusion, which keeps and applies the value.
            Handled(received, "gamemode metadata " + Cut(data.Key) + " = " + Cut(data.Value));
        }
    }

    public class GamemodeMetadataRemoveMessage : MessageHandler
    {
        public GamemodeMetadataRemoveMessage() : base(typeof(GamemodeMetadataData), RelayType.ToClients) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void OnHandleMessage(ReceivedMessage received)
        {
            var data = received.ReadData<GamemodeMetadataData>();
            // Nothing is removed from gamemode metadata here, unlike LabFusion, which deletes the
            // key.
            Handled(received, "gamemode metadata " + Cut(data.Key) + " removed");
        }
    }

    public class PlayerRepTeleportMessage : MessageHandler
    {
        public PlayerRepTeleportMessage() : base(typeof(PlayerRepTeleportData), RelayType.ToTarget) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void OnHandleMessage(ReceivedMessage received)
        {
            var data = received.ReadData<PlayerRepTeleportData>();
            bool me = data.PlayerID == PlayerIDManager.LocalSmallID;
            if (me && LocalRig != null) LocalRig.TeleportToPosition(data.Position, true);
            Handled(received, (me ? "you were teleported to " : "teleport of " + Who(data.PlayerID) + " to ") + data.Position);
        }
    }

    public class PlayerMetadataRequestMessage : MessageHandler
    {
        public PlayerMetadataRequestMessage() : base(typeof(PlayerMetadataData), RelayType.ToServer) { }

        // Host: a player may set its own metadata; everyone then gets the change.
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void OnHandleMessage(ReceivedMessage received)
        {
            var data = received.ReadData<PlayerMetadataData>();
            PlayerID player = PlayerIDManager.GetPlayerID(data.PlayerID);
            string why = !NetworkInfo.IsHost ? "only the host applies metadata" : player == null ? "no player " + Who(data.PlayerID)
                : data.PlayerID != received.Sender ? "a player may only change its own metadata" : null;
            Handled(received, why != null ? "refused: " + why : Cut(data.Key) + " = " + Cut(data.Value));
            if (why != null) return;
            player.Metadata.Metadata.TrySetMetadata(data.Key, data.Value);
            Sent("PlayerMetadataResponseMessage", data, RelayType.ToClients, null);
        }
    }

    public class PlayerMetadataResponseMessage : MessageHandler
    {
        public PlayerMetadataResponseMessage() : base(typeof(PlayerMetadataData), RelayType.ToClients) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void OnHandleMessage(ReceivedMessage received)
        {
            var data = received.ReadData<PlayerMetadataData>();
            PlayerID player = PlayerIDManager.GetPlayerID(data.PlayerID);
            Handled(received, player == null ? "no player " + Who(data.PlayerID) : Cut(data.Key) + " of " + Who(data.PlayerID) + " = " + Cut(data.Value));
            player?.Metadata.Metadata.TrySetMetadata(data.Key, data.Value);
        }
    }

    public class PermissionCommandRequestMessage : MessageHandler
    {
        public PermissionCommandRequestMessage() : base(typeof(PermissionCommandRequestData), RelayType.ToServer) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void OnHandleMessage(ReceivedMessage received)
        {
            var data = received.ReadData<PermissionCommandRequestData>();
            Handled(received, data.Type + " of " + Who(data.OtherPlayer));
            if (NetworkInfo.IsHost) RunCommand(received.Sender.HasValue ? PlayerIDManager.GetPlayerID(received.Sender.Value) : null, data);
        }
    }

    public class ConnectionRequestMessage : MessageHandler
    {
        public ConnectionRequestMessage() : base(typeof(ConnectionRequestData), RelayType.ToServer) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void OnHandleMessage(ReceivedMessage received)
        {
            var data = received.ReadData<ConnectionRequestData>();
            Handled(received, "join request of " + Cut(data.Username) + " [" + (received.PlatformID ?? data.BackupPlatformID) + "]");
            if (NetworkInfo.IsHost) Admit(received.PlatformID ?? data.BackupPlatformID, data);
        }
    }

    public class PlayerVoiceChatMessage : MessageHandler
    {
        public PlayerVoiceChatMessage() : base(typeof(PlayerVoiceChatData), RelayType.ToOtherClients) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void OnHandleMessage(ReceivedMessage received)
        {
            var data = received.ReadData<PlayerVoiceChatData>();
            RigVoiceSource voice = received.Sender.HasValue && NetworkPlayerManager.TryGetPlayer(received.Sender.Value, out NetworkPlayer np) ? np.Voice : null;
            // Passes on only whether any bytes arrived and never decodes or plays them, unlike
            // LabFusion, which plays the received voice data through the sender's voice source.
            voice?.UpdateVoiceSource(data.Bytes != null && data.Bytes.Length > 0);
            Handled(received, "voice " + (data.Bytes?.Length ?? 0) + " bytes" + (voice == null ? " (no rig)"
                : voice.VoiceSource.Muted ? ", muted" : ", heard (3D " + voice.VoiceSource.AudioSource.spatialBlend + ", low-pass " + voice.LowPassFilter.cutoffFrequency + " Hz)"));
        }
    }

    public class PlayerRepGrabMessage : MessageHandler
    {
        public PlayerRepGrabMessage() : base(typeof(PlayerRepGrabData), RelayType.ToOtherClients) { }

        // The grabber's hand takes the grip.
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void OnHandleMessage(ReceivedMessage received)
        {
            var data = received.ReadData<PlayerRepGrabData>();
            Grip grip = data.GetGrip();
            Hand hand = NetworkPlayerManager.TryGetPlayer(data.PlayerID, out NetworkPlayer np) && np.HasRig
                ? (data.Handedness == Handedness.LEFT ? np.RigRefs.LeftHand : np.RigRefs.RightHand) : null;
            Handled(received, grip == null ? "nothing to grab at #" + data.Entity.ID : hand == null ? "no hand to grab with"
                : Who(data.PlayerID) + " grabs #" + data.Entity.ID + " with the " + data.Handedness + " hand");
            if (grip != null && hand != null) grip.OnGrabConfirm(hand, true);
        }
    }

    public class PlayerPoseUpdateMessage : MessageHandler
    {
        public PlayerPoseUpdateMessage() : base(typeof(PlayerPoseUpdateData), RelayType.ToOtherClients) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void OnHandleMessage(ReceivedMessage received)
        {
            var data = received.ReadData<PlayerPoseUpdateData>();
            if (!NetworkPlayerManager.TryGetPlayer(data.PlayerID, out NetworkPlayer np)) { Handled(received, "no player " + Who(data.PlayerID)); return; }
            np.OnReceivePose(data.Pose);
            Handled(received, "pose of " + Who(data.PlayerID) + ", pelvis " + data.Pose?.PelvisPose?.Position + (np.RigPose == data.Pose ? "" : ": not applied"));
        }
    }

    public class EntityPoseUpdateMessage : MessageHandler
    {
        public EntityPoseUpdateMessage() : base(typeof(EntityPoseUpdateData), RelayType.ToOtherClients) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void OnHandleMessage(ReceivedMessage received)
        {
            var data = received.ReadData<EntityPoseUpdateData>();
            NetworkProp prop = data.Entity.TryGetEntity(out NetworkEntity entity) ? entity.GetExtender<NetworkProp>() : null;
            if (prop == null) { Handled(received, "no prop #" + data.Entity.ID); return; }
            prop.OnReceivePose(data.Pose);
            Handled(received, "pose of #" + entity.ID + ", " + (data.Pose?.Bodies?.Length ?? 0) + " body(ies)" + (prop.Pose == data.Pose ? "" : ": not applied"));
        }
    }

    public class LevelRequestMessage : MessageHandler
    {
        public LevelRequestMessage() : base(typeof(LevelRequestData), RelayType.ToServer) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void OnHandleMessage(ReceivedMessage received)
        {
            var data = received.ReadData<LevelRequestData>();
            // Only logs the request, so the host never acts on it, unlike LabFusion, where the
            // host can load the requested level.
            Handled(received, "level " + Cut(data.Title) + " (" + Cut(data.Barcode) + ") requested");
        }
    }

    public class LevelLoadMessage : MessageHandler
    {
        public LevelLoadMessage() : base(typeof(LevelLoadData), RelayType.ToClients) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void OnHandleMessage(ReceivedMessage received)
        {
            var data = received.ReadData<LevelLoadData>();
            // Only logs the barcode and loads no level, unlike LabFusion, where clients load the
            // level the host names.
            Handled(received, "the host loads level " + Cut(data.LevelBarcode));
        }
    }

    public class ServerSettingsMessage : MessageHandler
    {
        public ServerSettingsMessage() : base(typeof(ServerSettingsData), RelayType.ToClients) { }

        // Clients take the host's settings.
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void OnHandleMessage(ReceivedMessage received)
        {
            var data = received.ReadData<ServerSettingsData>();
            if (NetworkInfo.IsHost || received.Sender != PlayerIDManager.HostSmallID) { Handled(received, "ignored: not from the host"); return; }
            Handled(received, "server settings applied");
            SavedServerSettings.FriendlyFire.Value = data.FriendlyFire;
            SavedServerSettings.Mortality.Value = data.Mortality;
            SavedServerSettings.Knockout.Value = data.Knockout;
            SavedServerSettings.DevTools.Value = data.DevTools;
            SavedServerSettings.Kicking.Value = data.Kicking;
            SavedServerSettings.Banning.Value = data.Banning;
            SavedServerSettings.SlowMoMode.Value = data.SlowMoMode;
        }
    }
}

namespace LabFusion.Marrow.Messages
{
    using LabFusion.Network;

    public class GunShotMessage : MessageHandler
    {
        public GunShotMessage() : base(typeof(GunShotData), RelayType.ToOtherClients) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void OnHandleMessage(ReceivedMessage received)
        {
            var data = received.ReadData<GunShotData>();
            Gun gun = GunOf(data.Gun?.Entity?.ID ?? 0, data.Gun?.ComponentIndex ?? 0);
            Handled(received, gun == null ? "no gun at #" + data.Gun?.Entity?.ID : "gun #" + data.Gun.Entity.ID + " fires (ammo " + data.AmmoCount + ")");
            gun?.Fire();
        }
    }

    public class MagazineInsertMessage : MessageHandler
    {
        public MagazineInsertMessage() : base(typeof(MagazineInsertData), RelayType.ToOtherClients) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void OnHandleMessage(ReceivedMessage received)
        {
            var data = received.ReadData<MagazineInsertData>();
            Gun gun = GunOf(data.GunID, 0);
            Handled(received, gun == null ? "no gun at #" + data.GunID : "magazine inserted into #" + data.GunID);
            // Sets a fixed ammo count of 30 and attaches no magazine, unlike LabFusion, which
            // inserts the sent magazine into the gun.
            if (gun != null) gun.ammoCount = 30;
        }
    }

    public class MagazineEjectMessage : MessageHandler
    {
        public MagazineEjectMessage() : base(typeof(MagazineEjectData), RelayType.ToOtherClients) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void OnHandleMessage(ReceivedMessage received)
        {
            var data = received.ReadData<MagazineEjectData>();
            Gun gun = GunOf(data.GunID, 0);
            Handled(received, gun == null ? "no gun at #" + data.GunID : "magazine ejected from #" + data.GunID);
            // Zeroes the ammo count and moves no magazine object, unlike LabFusion, which ejects
            // the magazine from the gun.
            if (gun != null) gun.ammoCount = 0;
        }
    }
}
