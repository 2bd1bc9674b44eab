using UnityEngine;

/// <summary>
/// Part of the performance measurement.
/// </summary>
public class CollisionCheck : MonoBehaviour
{
    public bool CollisionCheckEnabled { private get; set; } = true;

    private void Start()
    {
        // Unity sends trigger events only when one side has a Rigidbody. A kinematic one lets the
        // vehicle be moved by its transform without physics pushing it.
        gameObject.AddComponent<Rigidbody>().isKinematic = true;
        gameObject.AddComponent<BoxCollider>().isTrigger = true;
    }

    private void OnTriggerEnter(Collider other)
    {
        if (CollisionCheckEnabled
            // Only for artificial drivers, not human ones.
            && GetComponentInParent<VehicleController>().Driver is ArtificialDriver artificialDriver)
        {
            artificialDriver.Collisions++;
        }
    }
}
