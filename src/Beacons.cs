using System;
using UnityEngine;

namespace Pince.Beacons;

/// <summary>Line of sight from the claw to a player</summary>
internal static class Reach
{
    static readonly RaycastHit[] hits = new RaycastHit[32];

    /// <summary>
    /// True when the line from the eye to the player's centre (the tumble body while tumbling, else
    /// 0.9 m above the feet) is clear of the game's vision-obstructing colliders, backfaces included.
    /// The player's own colliders, enemy bodies and the objects that ignore accepts do not block it.
    /// </summary>
    internal static bool Sees(Vector3 eye, PlayerAvatar player, Func<PhysGrabObject, bool> ignore)
    {
        if (!player)
            return false;
        var tumble = player.tumble;
        var centre = tumble && tumble.isTumbling ? tumble.transform.position : player.transform.position + Vector3.up * 0.9f;
        var line = centre - eye;
        if (line.sqrMagnitude < 0.000001f)
            return true;
        var hb = Physics.queriesHitBackfaces;
        Physics.queriesHitBackfaces = true;
        try
        {
            int n = Physics.RaycastNonAlloc(eye, line.normalized, hits, line.magnitude,
                SemiFunc.LayerMaskGetVisionObstruct(), QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                var c = hits[i].collider;
                if (!c || c.GetComponentInParent<PlayerAvatar>() == player ||
                    (tumble && c.GetComponentInParent<PlayerTumble>() == tumble) ||
                    c.GetComponentInParent<EnemyRigidbody>())
                    continue;
                var po = c.GetComponentInParent<PhysGrabObject>();
                if (po && ignore != null && ignore(po))
                    continue;
                return false;
            }
            return true;
        }
        finally { Physics.queriesHitBackfaces = hb; }
    }
}

/// <summary>Where a newly spawned Pince is placed</summary>
internal static class SpawnPoint
{
    /// <summary>A quiet route point, away from every player, anywhere in the level.</summary>
    internal static bool Pick(Enemy enemy, out Vector3 pos, out string how)
    {
        how = "quiet point";
        return Plugin.TryQuietPoint(Vector3.zero, 0f, 999f, out pos);
    }

    /// <summary>Hands the placement back to the game's own spawn logic.</summary>
    internal static bool Retry(Enemy enemy) => SemiFunc.EnemySpawn(enemy);
}
