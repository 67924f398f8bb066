using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;

namespace Alranix.REPO.Bowser;

/// <summary>
/// The grabbable tail: a network prefab that the master spawns, so every client has a copy. The
/// boss pins it to his tail bone and locks it outside his grab windows.
/// </summary>
internal static class BowserTail
{
    private const string PrefabId = "Alranix Bowser Tail";

    /// <summary>Renewed every tick outside a window, so a short lock is enough.</summary>
    private const float LockSeconds = 0.25f;

    /// <summary>A kept, inactive template with what the code touches on the tail.</summary>
    public static void RegisterPrefab()
    {
        var template = new GameObject(PrefabId);
        template.SetActive(false);
        Object.DontDestroyOnLoad(template);
        template.AddComponent<PhotonView>();
        template.AddComponent<Rigidbody>();
        template.AddComponent<SphereCollider>().radius = 0.45f;
        template.AddComponent<PhysGrabObject>();
        template.AddComponent<PhysGrabObjectImpactDetector>();
        NetworkPrefabs.RegisterNetworkPrefab(PrefabId, template);
    }

    /// <summary>Master or single player only: offline a plain instance, in a room one on every client.</summary>
    public static GameObject Spawn(Vector3 position)
    {
        return NetworkPrefabs.SpawnNetworkPrefab(PrefabId, position, Quaternion.identity);
    }

    /// <summary>This client's copy of the tail, or null while it has not arrived.</summary>
    public static PhysGrabObject FindLocal()
    {
        foreach (PhysGrabObject grab in Object.FindObjectsOfType<PhysGrabObject>())
        {
            if (grab.name.StartsWith(PrefabId))
            {
                return grab;
            }
        }

        return null;
    }

    /// <summary>Keeps the tail from counting as a valuable.</summary>
    public static void Sanitize(PhysGrabObject tail)
    {
        if (tail == null)
        {
            return;
        }

        var detector = tail.GetComponent<PhysGrabObjectImpactDetector>();
        if (detector != null)
        {
            BowserAccess.SetImpactDetectorNotValuable(detector, true);
        }
    }

    public static bool IsGrabbed(PhysGrabObject tail)
    {
        if (tail == null || tail.playerGrabbing == null)
        {
            return false;
        }

        foreach (PhysGrabber grabber in tail.playerGrabbing)
        {
            if (grabber != null && grabber.grabbed)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Through the game's grab-disable timer: no new grab, and current holds drop.</summary>
    public static void LockGrab(PhysGrabObject tail)
    {
        if (tail != null)
        {
            BowserAccess.SetGrabDisableTimer(tail, LockSeconds);
        }
    }
}
