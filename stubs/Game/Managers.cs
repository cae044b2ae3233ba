// Stand-in for the game's singletons GameNetworkManager, StartOfRound and RoundManager (plain): each
// sets its Instance in Awake and holds the lists the mod reads.
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance { get; private set; }

    public PlayerControllerB localPlayerController;

    void Awake()
    {
        Instance = this;
    }
}

public class StartOfRound : MonoBehaviour
{
    public static StartOfRound Instance { get; private set; }

    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];

    void Awake()
    {
        Instance = this;
    }
}

public class RoundManager : MonoBehaviour
{
    public static RoundManager Instance { get; private set; }

    public List<EnemyAI> SpawnedEnemies = new List<EnemyAI>();

    void Awake()
    {
        Instance = this;
    }
}
