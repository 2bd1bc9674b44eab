/*
 * Moves the attached object as a free-flying camera every frame. Holding the right mouse button
 * turns it by how far the mouse moved since the last frame. W/A/S/D, Space and Left Control move
 * it along its own local axes. Left Shift builds up speed the longer it is held, Left Alt keeps
 * its height fixed, and all movement uses unscaled time, so the time scale does not affect it.
 */
using UnityEngine;

public class CameraController : MonoBehaviour
{
    [SerializeField] private float mainSpeed = 100.0f; //regular speed
    [SerializeField] private float shiftAdd = 250.0f; //multiplied by how long shift is held. Basically running
    [SerializeField] private float maxShift = 1000.0f; //Maximum speed when holding shift
    [SerializeField] private float camSens = 0.25f; //How sensitive it with mouse
    private Vector3 lastMouse = new(255, 255, 255); //kind of in the middle of the screen, rather than at the top (play)
    private float totalRun = 1.0f;

    private void Update()
    {
        // Setting lastMouse on the press makes the first drag frame's delta zero, so the view does
        // not jump to a stale position.
        if (Input.GetMouseButtonDown(1))
        {
            lastMouse = Input.mousePosition;
        }

        if (Input.GetMouseButton(1))
        {
            lastMouse = Input.mousePosition - lastMouse;
            // Horizontal mouse motion becomes yaw and vertical motion becomes pitch. With camSens
            // 0.25, a move of 40 px right and 20 px up gives pitch -5 and yaw +10.
            lastMouse = new Vector3(-lastMouse.y * camSens, lastMouse.x * camSens, 0);
            float updatedX = transform.eulerAngles.x + lastMouse.x;
            // eulerAngles.x is reported in 0..360, so a pitch landing strictly between 90 and 270
            // is discarded and the old pitch is kept. This keeps the view within 90 degrees of
            // level: at 85, adding 10 gives 95, which is rejected.
            lastMouse = new Vector3(updatedX is > 90 and < 270 ? transform.eulerAngles.x : updatedX, transform.eulerAngles.y + lastMouse.y, 0);
            transform.eulerAngles = lastMouse;
        }

        // Updated every frame, held or not, so the next drag delta covers only one frame of mouse
        // movement.
        lastMouse = Input.mousePosition;
        Vector3 p = GetBaseInput();
        if (p.sqrMagnitude > 0)
        {
            if (Input.GetKey(KeyCode.LeftShift))
            {
                // totalRun starts at 1 and grows by real seconds held. With shiftAdd 250, after 2
                // s each pressed axis gets 750 per second, and about a second later it reaches the
                // maxShift cap of 1000.
                totalRun += Time.unscaledDeltaTime;
                p *= shiftAdd * totalRun;
                p.x = Mathf.Clamp(p.x, -maxShift, maxShift);
                p.y = Mathf.Clamp(p.y, -maxShift, maxShift);
                p.z = Mathf.Clamp(p.z, -maxShift, maxShift);
            }
            else
            {
                // totalRun only decays while moving without Shift, halving each frame down to the
                // floor of 1, so the run-up is lost within a few frames.
                totalRun = Mathf.Clamp(totalRun * 0.5f, 1f, 1000f);
                p *= mainSpeed;
            }

            p *= Time.unscaledDeltaTime;
            Vector3 newPosition = transform.position;
            // Translate works in local space, so a pitched camera would change height; with Alt
            // the pre-move y is restored and only x and z change.
            if (Input.GetKey(KeyCode.LeftAlt))
            {
                transform.Translate(p);
                newPosition.x = transform.position.x;
                newPosition.z = transform.position.z;
                transform.position = newPosition;
            }
            else
            {
                transform.Translate(p);
            }
        }
    }

    /// <summary>
    /// Opposite keys cancel, and the result is not normalized, so W plus D gives (1, 0, 1), of
    /// length about 1.41.
    /// </summary>
    private Vector3 GetBaseInput()
    {
        //return velocity
        Vector3 positionVelocity = new();
        if (Input.GetKey(KeyCode.W))
        {
            positionVelocity += Vector3.forward;
        }

        if (Input.GetKey(KeyCode.S))
        {
            positionVelocity += Vector3.back;
        }

        if (Input.GetKey(KeyCode.A))
        {
            positionVelocity += Vector3.left;
        }

        if (Input.GetKey(KeyCode.D))
        {
            positionVelocity += Vector3.right;
        }

        if (Input.GetKey(KeyCode.Space))
        {
            positionVelocity += Vector3.up;
        }

        if (Input.GetKey(KeyCode.LeftControl))
        {
            positionVelocity += Vector3.down;
        }

        return positionVelocity;
    }
}
