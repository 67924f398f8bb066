using System.Linq;
using UnityEngine;

namespace Example;

/// <summary>
/// A small bot standing in for the person at the local player: it keeps circling the boss at a
/// distance, runs to the tail and grabs it while it glows, lets go when thrown, and walks into the
/// star. It sees what a player sees: the boss, his pose, the glowing tail and the star.
/// </summary>
public sealed class Bot
{
    private const float OrbitDistance = 8f;
    private const float BreathOrbitDistance = 5f;
    private const float SafeRadius = 11.5f;

    /// <summary>Off, the player stands still.</summary>
    public bool Enabled { get; set; } = true;

    public void Tick()
    {
        PlayerController player = PlayerController.instance;
        Transform arena = Find("PrivaLor Root");
        if (!Enabled || player == null || player.playerAvatarScript == null || arena == null)
        {
            return;
        }

        PhysGrabber grabber = player.playerAvatarScript.physGrabber;
        Vector3 position = player.transform.position;
        Transform star = Find("PrivaLor Star");
        PhysGrabObject tail = Object.FindObjectsOfType<PhysGrabObject>().FirstOrDefault(g => g.name.StartsWith("Alranix Bowser Tail"));
        Transform glow = Find("Alranix Bowser Tail Glow");
        Transform boss = Find("Alranix Bowser");
        Vector3 center = arena.position;
        if (star != null)
        {
            // It waits for the star to come over the platform, then walks into it.
            Vector3 starFromCenter = star.position - center;
            starFromCenter.y = 0f;
            player.Move(starFromCenter.magnitude < SafeRadius ? star.position - position : Vector3.zero, false);
            return;
        }

        if (tail != null && glow != null)
        {
            player.Move(tail.transform.position - position, true);
            if (!grabber.grabbed)
            {
                grabber.Grab(tail);
            }

            return;
        }

        if (grabber.grabbed)
        {
            grabber.Release();
        }

        if (boss == null || !Object.FindObjectsOfType<Animator>().Any())
        {
            player.Move(Vector3.zero, false);
            return;
        }

        // Circles the boss, keeping its distance and staying well inside the platform's edge. It
        // walks, and sprints clear when it sees the boss wind up his jump or his breath, circling
        // closer under the breath to outrun its sweep.
        string pose = Object.FindObjectsOfType<Animator>().First().CurrentState;
        bool breath = pose.StartsWith("FireBeam");
        Vector3 around = boss.position - center;
        around.y = 0f;
        Vector3 pivot = center + (around.magnitude > 5f ? around.normalized * 5f : around);
        Vector3 away = position - pivot;
        away.y = 0f;
        if (away.sqrMagnitude < 0.01f)
        {
            away = Vector3.forward;
        }

        // Each player circles its own way round, by its avatar's network id.
        Vector3 tangent = Vector3.Cross(Vector3.up, away.normalized) * (player.playerAvatarScript.photonView.ViewID / 100000 % 2 == 0 ? -1f : 1f);
        Vector3 direction = tangent + away.normalized * ((breath ? BreathOrbitDistance : OrbitDistance) - away.magnitude) * 0.5f;
        Vector3 fromCenter = position - center;
        fromCenter.y = 0f;
        if (fromCenter.magnitude > SafeRadius)
        {
            direction -= fromCenter.normalized * (fromCenter.magnitude - SafeRadius);
        }

        player.Move(direction, breath || pose.StartsWith("HipDrop"));
    }

    private static Transform Find(string name)
    {
        return Object.FindObjectsOfType<Transform>().FirstOrDefault(t => t.name == name);
    }
}
