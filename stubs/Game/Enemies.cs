// Stand-in for the game's EnemyAI and the enemy classes the mod names (plain): each method changes
// only the state its name says; no AI, animation or networking.
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class EnemyAI : NetworkBehaviour
{
    public bool isEnemyDead;
    public int enemyHP = 3;
    public PlayerControllerB targetPlayer;
    public bool movingTowardsTargetPlayer;
    public int currentBehaviourStateIndex;
    public Vector3 lastNoisePosition;
    public float lastNoiseLoudness;
    public int noisesHeard;

    public virtual void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        if (isEnemyDead)
        {
            return;
        }
        enemyHP -= force;
        if (enemyHP <= 0)
        {
            KillEnemy();
        }
    }

    public virtual void KillEnemy(bool destroy = false)
    {
        isEnemyDead = true;
        if (destroy)
        {
            Destroy(gameObject);
        }
    }

    public void SwitchToBehaviourState(int stateIndex)
    {
        currentBehaviourStateIndex = stateIndex;
    }

    /// <summary>
    /// Targets the nearest living, controlled player and tells whether there was one. Line of sight,
    /// view width and the last three options are not modelled.
    /// </summary>
    public bool TargetClosestPlayer(float bufferDistance = 1.5f, bool requireLineOfSight = false, float viewWidth = 70f, bool option4 = false, bool option5 = false, bool option6 = false)
    {
        PlayerControllerB closest = null;
        float closestDistance = float.MaxValue;
        PlayerControllerB[] players = StartOfRound.Instance != null ? StartOfRound.Instance.allPlayerScripts : null;
        if (players != null)
        {
            foreach (PlayerControllerB player in players)
            {
                if (!PlayerIsTargetable(player, false, false, false))
                {
                    continue;
                }
                float distance = Vector3.Distance(transform.position, player.transform.position);
                if (distance < closestDistance)
                {
                    closestDistance = distance;
                    closest = player;
                }
            }
        }
        if (closest == null)
        {
            return false;
        }
        targetPlayer = closest;
        return true;
    }

    /// <summary>
    /// Living and controlled; the three options are not modelled.
    /// </summary>
    public bool PlayerIsTargetable(PlayerControllerB playerScript, bool option1, bool option2, bool option3)
    {
        return playerScript != null && !playerScript.isPlayerDead && playerScript.isPlayerControlled;
    }

    public virtual void DetectNoise(Vector3 noisePosition, float noiseLoudness, int timesPlayedInOneSpot = 0, int noiseID = 0)
    {
        lastNoisePosition = noisePosition;
        lastNoiseLoudness = noiseLoudness;
        noisesHeard++;
    }
}

public class CaveDwellerAI : EnemyAI
{
    public bool isAdult;

    public void TurnIntoAdultClientRpc()
    {
        isAdult = true;
    }
}

public class FlowermanAI : EnemyAI
{
}

public class HoarderBugAI : EnemyAI
{
}

/// <summary>
/// Behaviour state 0 is dormant. No members of its own: the mod scans this class's names.
/// </summary>
public class RadMechAI : EnemyAI
{
}

public class MouthDogAI : EnemyAI
{
}

public class NutcrackerEnemyAI : EnemyAI
{
}

public class SandSpiderAI : EnemyAI
{
}

public class SpringManAI : EnemyAI
{
}

public class DocileLocustBeesAI : EnemyAI
{
}

public class RedLocustBees : EnemyAI
{
}

public class MaskedPlayerEnemy : EnemyAI
{
}

public class CrawlerAI : EnemyAI
{
    public int chasedPlayerObjectId = -1;

    /// <summary>
    /// The chase begins; the stand-in keeps the id it was given for the player.
    /// </summary>
    public void BeginChasingPlayerClientRpc(int playerObjectId)
    {
        chasedPlayerObjectId = playerObjectId;
        movingTowardsTargetPlayer = true;
    }
}

public class JesterAI : EnemyAI
{
}

public class PufferAI : EnemyAI
{
    public int lastBittenPlayerId = -1;

    public void BitePlayerClientRpc(int playerId)
    {
        lastBittenPlayerId = playerId;
    }
}

public class DoublewingAI : EnemyAI
{
}
