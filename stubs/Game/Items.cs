// Stand-in for the game's own item classes: GrabbableObject, PhysicsProp and Item (plain, from the
// callers; the game itself is not rebuilt).
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public PlayerControllerB playerHeldBy;
    public bool isHeld;
    public bool isPocketed;
    public Transform parentObject;

    public virtual void Start()
    {
    }

    /// <summary>
    /// Every frame the item is put at its holder's world position and rotation, so whatever a later
    /// LateUpdate turns it by does not add up from frame to frame.
    /// </summary>
    public virtual void LateUpdate()
    {
        if (parentObject != null)
        {
            transform.SetPositionAndRotation(parentObject.position, parentObject.rotation);
        }
    }

    public virtual void GrabItem()
    {
    }

    public virtual void PocketItem()
    {
    }

    public virtual void EquipItem()
    {
    }

    public virtual void ItemActivate(bool used, bool buttonDown = true)
    {
    }
}

public class PhysicsProp : GrabbableObject
{
}

public class Item : ScriptableObject
{
    public string itemName;
    public GameObject spawnPrefab;
    public AudioClip grabSFX;
}
