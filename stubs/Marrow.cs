// Stand-in for BONELAB's Marrow SDK (Il2CppSLZ.Marrow): the player rig and its health, the hands and
// controllers (whose buttons the host sets), crate references, and level loading through the scene manager.
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Il2CppSLZ.Marrow
{
    public class Health
    {
        public float max_Health = 100f;
        public float curr_Health = 100f;
        public bool alive = true;
        public bool deathIsImminent;

        public void Respawn()
        {
            curr_Health = max_Health;
            alive = true;
            deathIsImminent = false;
        }
    }

    public class RigManager : Component
    {
        public Health health = new Health();

        /// <summary>
        /// zeroVelocity is ignored here; Marrow's teleport also clears the rig's velocity when it
        /// is true.
        /// </summary>
        public void Teleport(Vector3 position, bool zeroVelocity) => transform.position = position;
    }

    public class PhysicsRig : Component
    {
        public Transform m_pelvis, m_shoulderLf, m_shoulderRt, m_elbowLf, m_elbowRt, m_hipLf, m_hipRt, m_kneeLf, m_kneeRt, m_footLf, m_footRt;
        public GameObject feet;
    }

    public class ControllerRig : Component
    {
    }

    public class Hand : Component
    {
        public bool _indexButtonDown;
        public float _indexTriggerAxis;
    }

    // The host sets what is held and what was pressed this frame.
    public class BaseController : Component
    {
        public bool aButton, aButtonDown, bButton, bButtonDown, thumbStickDown;
        public Vector2 thumbStickAxis;

        public bool GetAButton() => aButton;
        public bool GetAButtonDown() => aButtonDown;
        public bool GetBButton() => bButton;
        public bool GetBButtonDown() => bButtonDown;
        public bool GetThumbStickDown() => thumbStickDown;
        public Vector2 GetThumbStickAxis() => thumbStickAxis;
    }
}

namespace Il2CppSLZ.Marrow.Warehouse
{
    public class Barcode
    {
        public string ID { get; }
        public Barcode(string id) => ID = id;
    }

    public class SpawnableCrateReference
    {
        public Barcode Barcode { get; }
        public SpawnableCrateReference(string barcode) => Barcode = new Barcode(barcode);
    }
}

namespace Il2CppSLZ.Marrow.Data
{
    public class Spawnable
    {
        public Warehouse.SpawnableCrateReference crateRef;
    }
}

namespace Il2CppSLZ.Marrow.SceneStreaming
{
    public static class SceneStreamer
    {
        /// <summary>
        /// loadLevelBarcode is ignored here; Marrow shows that level as the loading screen first.
        /// </summary>
        public static void Load(Warehouse.Barcode levelBarcode, Warehouse.Barcode loadLevelBarcode) => SceneManager.LoadScene(levelBarcode.ID);
    }
}
