// Stand-in for LabFusion's network spawner (LabFusion.RPC): spawning a crate makes a plain physics prop
// named after the crate's barcode and hands it to the spawn callback. No networking.
using System;
using Il2CppSLZ.Marrow.Data;
using UnityEngine;

namespace LabFusion.RPC
{
    public static class NetworkAssetSpawner
    {
        public class SpawnRequestInfo
        {
            public Spawnable Spawnable;
            public Vector3 Position;
            public Quaternion Rotation;
            public Action<SpawnCallbackInfo> SpawnCallback;
        }

        public class SpawnCallbackInfo
        {
            public GameObject Spawned;
        }

        public static void Spawn(SpawnRequestInfo info)
        {
            var spawned = new GameObject(info.Spawnable.crateRef.Barcode.ID);
            spawned.transform.position = info.Position;
            spawned.transform.eulerAngles = info.Rotation.eulerAngles;
            spawned.AddComponent<SphereCollider>();
            spawned.AddComponent<Rigidbody>();
            info.SpawnCallback?.Invoke(new SpawnCallbackInfo { Spawned = spawned });
        }
    }
}
