/*
 * Keeps a world-space canvas above an intersection readable from a distance and lets the user
 * cycle the intersection's algorithm. Each frame, the canvas is shown only when its depth in front
 * of the camera is over 40, and it is then scaled, lifted and turned to match the camera's view.
 * Switching replaces the parent's Intersection component with the next subtype, swaps the icon
 * through TextureGetter and passes the new component to GeneratorIntersection for setup.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

public class IntersectionMarker : MonoBehaviour
{
    private Behaviour canvas;
    private Transform mainCamera;

    public GeneratorStandardIntersection GeneratorIntersection { private get; set; }
    
    private GameObject intersectionGameObject;

    public Func<string, Texture> TextureGetter { private get; set; }

    private void Start()
    {
        canvas = GetComponent<Canvas>();
        mainCamera = Camera.main.transform;
        GetComponent<Canvas>().worldCamera = Camera.main;

        intersectionGameObject = transform.parent.gameObject;

        UpdateGraphics();
    }

    private void Update()
    {
        UpdateGraphics();
    }

    private void UpdateGraphics()
    {
        float distanceFromCamera = mainCamera.InverseTransformPoint(transform.position).z;
        // Depth is measured along the camera's view axis, so markers behind the camera (negative
        // depth) are hidden as well as those closer than 40.
        if (distanceFromCamera > 40f)
        {
            canvas.enabled = true;
            // Size and height grow with depth: at depth 400 the scale is 0.2 and the marker sits
            // at height 30.
            float scale = distanceFromCamera / 2000;
            transform.position = new Vector3(transform.position.x, (scale) * 50 + 20, transform.position.z);
            transform.LookAt(transform.position + mainCamera.rotation * Vector3.forward, Vector3.up);
            transform.localScale = Vector3.one * scale;
        }
        else
        {
            canvas.enabled = false;
        }
    }

    public void ChangeIntersectionAlgorithm()
    {
        var intersection = intersectionGameObject.GetComponent<Intersection>();

        UnityEngine.Object.Destroy(intersection);
        // Destroy takes effect only at the end of the frame, so the old component's type can still
        // be read here to pick the next subtype.
        var newType = Intersection.GetNextSubType(intersection.GetType());
        
        intersection = (Intersection)intersectionGameObject.GetType().GetMethod("AddComponent", 1, Type.EmptyTypes).MakeGenericMethod(newType).Invoke(intersectionGameObject, new object[0]);

        GetComponentInChildren<RawImage>().texture = TextureGetter.Invoke(newType.Name);

        GeneratorIntersection.ConfigureIntersection(intersection);
    }
}
