// Stand-in for the game's Il2CppSLZ.Marrow rig (not the real game): RigManager, PhysicsRig, Hand, BaseController, Grip, health, avatar, handedness.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.Pool;

namespace Il2CppSLZ.Marrow.Interaction
{
    public enum Handedness { UNDEFINED, LEFT, RIGHT }
}

namespace Il2CppSLZ.VRMK
{
    public class Avatar : MonoBehaviour
    {
        public float height = 1.76f;
        public float vitality = 1f;
    }
}

namespace Il2CppSLZ.Marrow
{
    public class Health : MonoBehaviour
    {
        public float max_Health = 100f;
    }

    public class Player_Health : Health
    {
        public float wait_Regen_t = 3f;
    }

    public class PlayerDamageReceiver : MonoBehaviour
    {
        public enum BodyPart { Head, Chest }
    }

    public class BaseController : MonoBehaviour
    {
        // Host side: the buttons held this frame (A/B are X/Y on the left controller) and every haptic pulse asked for.
        public bool aButton, bButton, thumbStick, primaryButton;
        public readonly List<(float delay, float duration, float frequency, float amplitude)> Haptics = new List<(float, float, float, float)>();

        public bool GetAButton() { return aButton; }
        public bool GetBButton() { return bButton; }
        public bool GetThumbStick() { return thumbStick; }
        public bool GetPrimaryInteractionButton() { return primaryButton; }
        public void HapticAction(float delay, float duration, float frequency, float amplitude) { Haptics.Add((delay, duration, frequency, amplitude)); }
    }

    public class Hand : MonoBehaviour
    {
        public RigManager manager;
        public BaseController Controller;
        public Transform palmPositionTransform;
        public GameObject m_CurrentAttachedGO;
        public Grip AttachedReceiver;
        private Transform carried;

        internal void Attach(Grip grip)
        {
            m_CurrentAttachedGO = grip.gameObject;
            AttachedReceiver = grip;
            // A loose item (a poolee outside any rig) is carried by the hand; a grabbed rig stays where it is.
            Poolee item = grip.GetComponentInParent<Poolee>();
            if (item == null || item.GetComponentInParent<RigManager>() != null) return;
            carried = item.transform;
            carried.SetParent(transform, false);
            carried.localPosition = palmPositionTransform != null ? palmPositionTransform.localPosition : Vector3.zero;
        }

        public void DetachObject()
        {
            m_CurrentAttachedGO = null;
            AttachedReceiver = null;
            if (carried != null && carried.parent == transform) carried.SetParent(null, true);
            carried = null;
        }
    }

    public class Grip : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnGrabConfirm(Hand hand, bool isOverride)
        {
            if (hand == null || hand.AttachedReceiver == this) return;
            if (hand.m_CurrentAttachedGO != null || hand.AttachedReceiver != null)
            {
                if (!isOverride) return;
                hand.DetachObject();
            }
            hand.Attach(this);
        }

        // Force grab: the object is pulled into the hand, taking it from whatever held it.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Snatch(Hand hand, bool isQuick = false)
        {
            if (hand == null) return;
            foreach (Hand other in Resources.FindObjectsOfTypeAll<Hand>())
                if (other != hand && other.AttachedReceiver == this) other.DetachObject();
            OnGrabConfirm(hand, true);
        }
    }

    public class PhysicsRig : MonoBehaviour
    {
        public Transform m_head, m_pelvis;
        public GameObject feet;
        public Hand leftHand, rightHand;
    }

    public class RigManager : MonoBehaviour
    {
        public PhysicsRig physicsRig;
        public Il2CppSLZ.VRMK.Avatar avatar;
        public Health health;

        // Moves the whole rig so that its feet stand on position.
        public void TeleportToPosition(Vector3 position, bool zeroVelocity)
        {
            Vector3 feet = physicsRig != null && physicsRig.feet != null ? physicsRig.feet.transform.position : transform.position;
            transform.position += position - feet;
            if (!zeroVelocity || physicsRig == null) return;
            foreach (Rigidbody rb in physicsRig.GetComponentsInChildren<Rigidbody>()) { rb.velocity = Vector3.zero; rb.angularVelocity = Vector3.zero; }
        }

        // Host side: a player rig standing at position (feet, pelvis, head, two hands with palm and controller,
        // a grip on the pelvis for grabs, Player_Health and an Avatar).
        public static RigManager Create(string name, Vector3 position)
        {
            var rm = new GameObject(name).AddComponent<RigManager>();
            rm.transform.position = position;
            var pr = rm.physicsRig = Part(rm.transform, "PhysicsRig", Vector3.zero).AddComponent<PhysicsRig>();
            pr.feet = Part(pr.transform, "Feet", Vector3.zero);
            pr.m_pelvis = Part(pr.transform, "Pelvis", new Vector3(0f, 1f, 0f)).transform;
            pr.m_pelvis.gameObject.AddComponent<Grip>();
            pr.m_pelvis.gameObject.AddComponent<Rigidbody>();
            pr.m_head = Part(pr.transform, "Head", new Vector3(0f, 1.65f, 0f)).transform;
            pr.leftHand = MakeHand(rm, "LeftHand", -0.25f);
            pr.rightHand = MakeHand(rm, "RightHand", 0.25f);
            rm.health = rm.gameObject.AddComponent<Player_Health>();
            rm.avatar = Part(rm.transform, "Avatar", Vector3.zero).AddComponent<Il2CppSLZ.VRMK.Avatar>();
            return rm;
        }

        private static Hand MakeHand(RigManager rm, string name, float x)
        {
            var hand = Part(rm.physicsRig.transform, name, new Vector3(x, 1.2f, 0.3f)).AddComponent<Hand>();
            hand.manager = rm;
            hand.Controller = hand.gameObject.AddComponent<BaseController>();
            hand.palmPositionTransform = Part(hand.transform, "Palm", new Vector3(0f, 0f, 0.05f)).transform;
            return hand;
        }

        private static GameObject Part(Transform parent, string name, Vector3 localPosition)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPosition;
            return go;
        }
    }
}
