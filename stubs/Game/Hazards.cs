// Stand-in for the game's map hazards and cruiser: Landmine, Turret and VehicleController (plain).
// ClientRpc methods change the state locally. VehicleController has only these members, since the mod
// scans its member names.
using Unity.Netcode;
using UnityEngine;

public class Landmine : NetworkBehaviour
{
    public bool pressed;
    public bool hasExploded;

    public void PressMineClientRpc()
    {
        pressed = true;
    }

    public void ExplodeMineClientRpc()
    {
        hasExploded = true;
    }
}

public class Turret : NetworkBehaviour
{
    public bool berserkMode;

    public void EnterBerserkModeClientRpc(int playerWhoTriggered)
    {
        berserkMode = true;
    }
}

public class VehicleController : NetworkBehaviour
{
    public int carHP = 30;
    public bool carDestroyed;

    public void DealPermanentDamage(int damageAmount, Vector3 damagePosition = default)
    {
        carHP -= damageAmount;
    }

    public void DealDamageClientRpc(int amount, int sentByClient)
    {
        carHP -= amount;
    }

    public void DestroyCar()
    {
        carDestroyed = true;
    }
}
