// Stand-in for LabFusion (Epic build; not the real library): the data each message carries, and how it is serialized.
using System.Runtime.CompilerServices;
using UnityEngine;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Combat;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.Pool;
using LabFusion.Data;
using LabFusion.Entities;
using LabFusion.Marrow.Extenders;
using LabFusion.Network.Serialization;
using LabFusion.Preferences;
using LabFusion.Representation;

namespace LabFusion.Data
{
    public class NetworkEntityReference : INetSerializable
    {
        public ushort ID;
        public bool TryGetEntity(out NetworkEntity entity)
        {
            entity = NetworkEntityManager.IDManager.RegisteredEntities.GetEntity(ID);
            return entity != null;
        }
        public void Serialize(INetSerializer serializer) => serializer.SerializeValue(ref ID);
    }

    // A component of an entity: the entity and the component's index under it.
    public class ComponentReference : INetSerializable
    {
        public NetworkEntityReference Entity = new NetworkEntityReference();
        public ushort ComponentIndex;
        public void Serialize(INetSerializer serializer) { serializer.SerializeValue(ref Entity); serializer.SerializeValue(ref ComponentIndex); }
    }

    public class SerializedAttack : INetSerializable
    {
        public Attack Attack = new Attack();

        public void Serialize(INetSerializer serializer)
        {
            if (serializer.IsReader) Attack = new Attack();
            serializer.SerializeValue(ref Attack.damage);
            serializer.SerializeValue(ref Attack.origin);
            serializer.SerializeValue(ref Attack.direction);
            serializer.SerializeValue(ref Attack.normal);
            serializer.SerializeEnum(ref Attack.attackType);
        }
    }

    public class SerializedAvatarStats : INetSerializable
    {
        public float vitality = 1f, speed = 1f, strengthUpper = 1f, strengthLower = 1f, agility = 1f, height = 1.76f, mass = 75f;
        public Vector3 localScale = Vector3.one;

        public void Serialize(INetSerializer serializer)
        {
            serializer.SerializeValue(ref vitality); serializer.SerializeValue(ref speed);
            serializer.SerializeValue(ref strengthUpper); serializer.SerializeValue(ref strengthLower);
            serializer.SerializeValue(ref agility); serializer.SerializeValue(ref height);
            serializer.SerializeValue(ref mass); serializer.SerializeValue(ref localScale);
        }
    }
}

namespace LabFusion.Network
{
    public class SerializedSpawnData : INetSerializable
    {
        public string Barcode;
        public EntitySource SpawnSource = EntitySource.Player;
        public Vector3 Position;

        public void Serialize(INetSerializer serializer)
        {
            serializer.SerializeValue(ref Barcode);
            serializer.SerializeEnum(ref SpawnSource);
            serializer.SerializeValue(ref Position);
        }
    }

    public class SpawnResponseData : INetSerializable
    {
        public byte OwnerID;
        public ushort EntityID;
        public SerializedSpawnData SpawnData = new SerializedSpawnData();

        public void Serialize(INetSerializer serializer)
        {
            serializer.SerializeValue(ref OwnerID);
            serializer.SerializeValue(ref EntityID);
            serializer.SerializeValue(ref SpawnData);
        }
    }

    public class PlayerRepDamageData : INetSerializable
    {
        public PlayerDamageReceiver.BodyPart Part = PlayerDamageReceiver.BodyPart.Chest;
        public SerializedAttack Attack = new SerializedAttack();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Serialize(INetSerializer serializer) => Fields(serializer);

        // The fields alone: what another player's own game serializes.
        internal void Fields(INetSerializer serializer)
        {
            serializer.SerializeEnum(ref Part);
            serializer.SerializeValue(ref Attack);
        }
    }

    public enum PlayerActionType { UNKNOWN, JUMP, DEATH, DYING, RESPAWN, DEATH_BY_OTHER_PLAYER, DYING_BY_OTHER_PLAYER, KNOCKOUT_RECOVER }

    public class PlayerRepActionData : INetSerializable
    {
        public PlayerActionType Type;
        public byte? OtherPlayer;
        public void Serialize(INetSerializer serializer) { serializer.SerializeEnum(ref Type); serializer.SerializeValue(ref OtherPlayer); }
    }

    public class EntityPlayerData : INetSerializable
    {
        public byte PlayerID;
        public NetworkEntityReference Entity = new NetworkEntityReference();
        public void Serialize(INetSerializer serializer) { serializer.SerializeValue(ref PlayerID); serializer.SerializeValue(ref Entity); }
    }

    public class DespawnRequestData : INetSerializable
    {
        public NetworkEntityReference Entity = new NetworkEntityReference();
        public void Serialize(INetSerializer serializer) => serializer.SerializeValue(ref Entity);
    }

    public class PlayerRepAvatarData : INetSerializable
    {
        public string Barcode;
        public SerializedAvatarStats Stats = new SerializedAvatarStats();
        public void Serialize(INetSerializer serializer) { serializer.SerializeValue(ref Barcode); serializer.SerializeValue(ref Stats); }
    }

    public class GunShotData : INetSerializable
    {
        public int AmmoCount;
        public ComponentReference Gun = new ComponentReference();
        public void Serialize(INetSerializer serializer) { serializer.SerializeValue(ref AmmoCount); serializer.SerializeValue(ref Gun); }
    }

    public class MagazineInsertData : INetSerializable
    {
        public ushort GunID;
        public void Serialize(INetSerializer serializer) => serializer.SerializeValue(ref GunID);
    }

    public class MagazineEjectData : INetSerializable
    {
        public ushort GunID;
        public void Serialize(INetSerializer serializer) => serializer.SerializeValue(ref GunID);
    }

    public class SlowMoButtonData : INetSerializable
    {
        public bool Decrease;
        public void Serialize(INetSerializer serializer) => serializer.SerializeValue(ref Decrease);
    }

    public class GamemodeTriggerResponseData : INetSerializable
    {
        public string GamemodeBarcode, TriggerName, TriggerValue;

        public void Serialize(INetSerializer serializer)
        {
            serializer.SerializeValue(ref GamemodeBarcode);
            serializer.SerializeValue(ref TriggerName);
            serializer.SerializeValue(ref TriggerValue);
        }
    }

    public class GamemodeMetadataData : INetSerializable
    {
        public string Key, Value;
        public void Serialize(INetSerializer serializer) { serializer.SerializeValue(ref Key); serializer.SerializeValue(ref Value); }
    }

    public class PlayerRepTeleportData : INetSerializable
    {
        public byte PlayerID;
        public Vector3 Position;
        public void Serialize(INetSerializer serializer) { serializer.SerializeValue(ref PlayerID); serializer.SerializeValue(ref Position); }
    }

    public class PlayerMetadataData : INetSerializable
    {
        public byte PlayerID;
        public string Key, Value;

        public void Serialize(INetSerializer serializer)
        {
            serializer.SerializeValue(ref PlayerID);
            serializer.SerializeValue(ref Key);
            serializer.SerializeValue(ref Value);
        }
    }

    public class PermissionCommandRequestData : INetSerializable
    {
        public PermissionCommandType Type;
        public byte? OtherPlayer;
        public void Serialize(INetSerializer serializer) { serializer.SerializeEnum(ref Type); serializer.SerializeValue(ref OtherPlayer); }
    }

    public class ConnectionRequestData : INetSerializable
    {
        public string BackupPlatformID;
        public string Username, Nickname;

        public void Serialize(INetSerializer serializer)
        {
            serializer.SerializeValue(ref BackupPlatformID);
            serializer.SerializeValue(ref Username);
            serializer.SerializeValue(ref Nickname);
        }
    }

    public class DisconnectMessageData : INetSerializable
    {
        public string PlatformID;
        public string Reason;
        public void Serialize(INetSerializer serializer) { serializer.SerializeValue(ref PlatformID); serializer.SerializeValue(ref Reason); }
    }

    public class PlayerVoiceChatData : INetSerializable
    {
        public byte PlayerID;
        public byte[] Bytes = new byte[64];
        public void Serialize(INetSerializer serializer) { serializer.SerializeValue(ref PlayerID); serializer.SerializeValue(ref Bytes); }
    }

    public class PlayerRepGrabData : INetSerializable
    {
        public byte PlayerID;
        public Handedness Handedness = Handedness.LEFT;
        public NetworkEntityReference Entity = new NetworkEntityReference();

        // The grip grabbed: a player's pelvis, or the prop's own grip.
        public Grip GetGrip()
        {
            if (!Entity.TryGetEntity(out NetworkEntity entity)) return null;
            NetworkPlayer player = entity.GetExtender<NetworkPlayer>();
            if (player != null) return player.HasRig ? player.RigRefs.RigManager.physicsRig.m_pelvis.GetComponent<Grip>() : null;
            Poolee poolee = entity.GetExtender<PooleeExtender>()?.Component;
            Grip[] grips = poolee != null ? poolee.GetComponentsInChildren<Grip>(true) : new Grip[0];
            return grips.Length > 0 ? grips[0] : null;
        }

        public void Serialize(INetSerializer serializer)
        {
            serializer.SerializeValue(ref PlayerID);
            serializer.SerializeEnum(ref Handedness);
            serializer.SerializeValue(ref Entity);
        }
    }

    public class PlayerPoseUpdateData : INetSerializable
    {
        public byte PlayerID;
        public RigPose Pose = new RigPose();
        public void Serialize(INetSerializer serializer) { serializer.SerializeValue(ref PlayerID); serializer.SerializeValue(ref Pose); }
    }

    public class EntityPoseUpdateData : INetSerializable
    {
        public NetworkEntityReference Entity = new NetworkEntityReference();
        public EntityPose Pose = new EntityPose();
        public void Serialize(INetSerializer serializer) { serializer.SerializeValue(ref Entity); serializer.SerializeValue(ref Pose); }
    }

    public class LevelRequestData : INetSerializable
    {
        public string Barcode, Title;
        public void Serialize(INetSerializer serializer) { serializer.SerializeValue(ref Barcode); serializer.SerializeValue(ref Title); }
    }

    public class LevelLoadData : INetSerializable
    {
        public string LevelBarcode;
        public void Serialize(INetSerializer serializer) => serializer.SerializeValue(ref LevelBarcode);
    }

    public class ServerSettingsData : INetSerializable
    {
        public bool FriendlyFire = true, Mortality = true, Knockout;
        public PermissionLevel DevTools, Kicking = PermissionLevel.OPERATOR, Banning = PermissionLevel.OPERATOR;
        public TimeScaleMode SlowMoMode = TimeScaleMode.LOW_GRAVITY;

        public void Serialize(INetSerializer serializer)
        {
            serializer.SerializeValue(ref FriendlyFire); serializer.SerializeValue(ref Mortality); serializer.SerializeValue(ref Knockout);
            serializer.SerializeEnum(ref DevTools); serializer.SerializeEnum(ref Kicking); serializer.SerializeEnum(ref Banning);
            serializer.SerializeEnum(ref SlowMoMode);
        }
    }
}
