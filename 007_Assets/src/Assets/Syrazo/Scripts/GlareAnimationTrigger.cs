/*
 * Sweeps a glare across the object's material by animating a shader float along a curve once the
 * camera lies outside a cone around the object's forward axis. Update gates each trigger by a
 * start delay counted from OnEnable, a cooldown from the last trigger, and a flag held while the
 * coroutine runs. The coroutine writes the value through a MaterialPropertyBlock frame by frame.
 */
using UnityEngine;
using System.Collections;

public class GlareAnimationTrigger : MonoBehaviour
{
    [Header("Animation Settings")]
    public float animationDuration = 1f;
    /// <summary>
    /// With the default curve the value eases from -1 at the start to 2 at the end.
    /// </summary>
    public AnimationCurve glareCurve = AnimationCurve.EaseInOut(0f, -1f, 1f, 2f);

    [Header("Trigger Settings")]
    [Range(0f, 180f)]
    public float triggerAngle = 60f;

    [Header("Cooldown Settings")]
    public float cooldownTime = 2f;
    /// <summary>
    /// Seconds after the component is enabled before any glare can fire.
    /// </summary>
    public float startDelay = 10f;

    private Transform mainCameraTransform;
    private Transform cachedTransform;
    private Renderer objectRenderer;
    private MaterialPropertyBlock propertyBlock;
    private static readonly int GlarePositionProperty = Shader.PropertyToID("_GlarePosition");
    private float lastTriggerTime;
    private float startTime;
    private bool isAnimating;

    void Start()
    {
        // Cache commonly used components and transforms
        cachedTransform = transform;
        objectRenderer = GetComponent<Renderer>();
        
        if (objectRenderer == null)
        {
            // Turning the component off stops Update, which would otherwise use the missing
            // renderer.
            enabled = false; // Disable if no renderer found
            return;
        }
        
        propertyBlock = new MaterialPropertyBlock();
        
        // When Camera.main is null, falls back to whatever camera FindObjectOfType returns.
        var cam = Camera.main ?? Object.FindObjectOfType<Camera>();
        if (cam == null)
        {
            enabled = false; // Disable if no camera found
            return;
        }
        
        mainCameraTransform = cam.transform;
        // Set so the cooldown check already passes on the first eligible frame.
        lastTriggerTime = -cooldownTime;
    }

    void OnEnable()
    {
        // Runs before Start and again on every re-enable, so the start delay restarts each time
        // the component is enabled.
        startTime = Time.time;
    }

    void Update()
    {
        // Any one gate skips the frame; with the defaults, nothing fires in the first 10 s, for 2
        // s after a trigger, or while a sweep runs.
        if (Time.time - startTime < startDelay || Time.time - lastTriggerTime < cooldownTime || isAnimating)
            return;

        // Cache values to avoid repeated calculations
        var cameraPos = mainCameraTransform.position;
        var objectPos = cachedTransform.position;
        var objectForward = cachedTransform.forward;
        
        Vector3 directionToCamera = cameraPos - objectPos;
        // Vector3.Angle returns degrees in [0, 180], directly comparable with triggerAngle.
        float angleToCameraSquared = Vector3.Angle(objectForward, directionToCamera);

        if (angleToCameraSquared > triggerAngle)
        {
            StartCoroutine(PlayGlareAnimation());
            // Cooldown counts from the start of the sweep, so a sweep longer than cooldownTime is
            // held back only by isAnimating.
            lastTriggerTime = Time.time;
        }
    }

    private IEnumerator PlayGlareAnimation()
    {
        isAnimating = true;
        float elapsedTime = 0f;
        
        // Pre-calculate inverse to avoid division in loop
        float invDuration = 1f / animationDuration;

        while (elapsedTime < animationDuration)
        {
            // Goes from 0 toward 1 but stays below 1 inside the loop; the end value is applied
            // after it.
            float normalizedTime = elapsedTime * invDuration;
            
            // Get current property block
            objectRenderer.GetPropertyBlock(propertyBlock);
            
            float glareValue = glareCurve.Evaluate(normalizedTime);
            propertyBlock.SetFloat(GlarePositionProperty, glareValue);
            
            // Apply the modified property block
            objectRenderer.SetPropertyBlock(propertyBlock);

            elapsedTime += Time.deltaTime;
            yield return null;
        }

        // Final value
        objectRenderer.GetPropertyBlock(propertyBlock);
        // Makes the sweep end exactly on the curve's end value even when the last frame's elapsed
        // time fell short of the duration.
        propertyBlock.SetFloat(GlarePositionProperty, glareCurve.Evaluate(1f));
        objectRenderer.SetPropertyBlock(propertyBlock);
        
        // Clearing the flag lets Update trigger again once the cooldown has passed.
        isAnimating = false;
    }
}
