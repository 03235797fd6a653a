/*
 * Drives one prop's visibility through its Animator's IsVisible bool and fades its renderers and
 * volumetric beams by one alpha value. Awake sorts each renderer's material into a color-alpha set
 * or a dissolve set by shader name, and collects the beam fade data. Update then pushes alpha into
 * both sets and the beams every frame. Show activates the GameObject before raising the bool,
 * while Hide only lowers it and leaves deactivation to OnHideAnimationFinished. The public
 * non-serialized fields are filled and read by AnimatedPropsRoot.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering.Universal;

public class AnimatedProp : MonoBehaviour
{
    private const string ANIME_CHARACTER_SHADER = "Universal Render Pipeline/Anime/Character";
    private const string LUX_CLOTH_DISSOLVE_SHADER = "Lumo/Lux URP/Cloth Dissolve";

    /// <summary>
    /// States whose id ends with this suffix also get the hide-at-progress check in
    /// AnimatedPropsRoot; other listed states only make the prop shown.
    /// </summary>
    public const string HIDING_STATE_SUFFIX = "_hiding";

    private static readonly int IS_VISIBLE = Animator.StringToHash("IsVisible");
    private static readonly int DISSOLVE_PROGRESS = Shader.PropertyToID("_DissolveProgress");

    public List<string> stateIds;
    public Animator animator;
    [NonSerialized]
    public bool hiddenDuringState;
    [Range(0f, 1f)]
    public float hideDuringStateProgress = 0.5f;

    public bool updateMaterialsAlpha = true;
    public float alpha = 1f;
    /// <summary>
    /// Per-instance materials sorted by RegisterMaterial: regular ones fade through color alpha,
    /// dissolve ones through _DissolveProgress.
    /// </summary>
    private readonly HashSet<Material> regularMaterials = new();
    private readonly HashSet<Material> disolveMaterials = new();
    // Preallocated volume fade handles (intensity saved at Awake), so applying alpha each frame allocates nothing.
    private PropBeamFadeData[] beams = Array.Empty<PropBeamFadeData>();
    /// <summary>
    /// Starts at -1 so the first ApplyAlpha with a normal 0..1 alpha writes the beams.
    /// </summary>
    private float appliedBeamAlpha = -1f;

    // Review-sample snapshot state (set up by AnimatedPropsRoot).

    public bool IsVisible => animator.playableGraph.IsValid() && animator.playableGraph.IsPlaying() && animator.GetBool(IS_VISIBLE);
    [NonSerialized]
    public Transform[] reviewTransforms;
    [NonSerialized]
    public int reviewValuesOffset = -1;
    [NonSerialized]
    public PropReviewTrack reviewTrack;
    [NonSerialized]
    public PropReviewSample reviewSample;

    public void Awake()
    {
        if (updateMaterialsAlpha)
        {
            // Reading .material gives each renderer its own instance, so fading one prop leaves
            // shared assets alone; only each renderer's first material is registered.
            foreach (MeshRenderer meshRenderer in GetComponentsInChildren<MeshRenderer>())
                RegisterMaterial(meshRenderer.material);

            foreach (SkinnedMeshRenderer skinnedMeshRenderer in GetComponentsInChildren<SkinnedMeshRenderer>())
                RegisterMaterial(skinnedMeshRenderer.material);
        }

        beams = PropBeamFade.Collect(gameObject);
    }

    public void Update()
    {
        ApplyAlpha();
    }

    public void Show()
    {
        // The GameObject must be active before its Animator can play the show transition.
        gameObject.SetActive(true);
        animator.SetBool(IS_VISIBLE, true);
    }

    public void Hide()
    {
        // The GameObject stays active so the hide animation can play out.
        animator.SetBool(IS_VISIBLE, false);
    }

    public void HideImmediately()
    {
        // An already inactive prop returns early with its Animator bool left as it was.
        if (!gameObject.activeSelf)
            return;
        animator.SetBool(IS_VISIBLE, false);
        gameObject.SetActive(false);
    }

    public void OnHideAnimationFinished()
    {
        gameObject.SetActive(false);
    }

    public void ApplyAlpha()
    {
        // Beams are only touched when alpha changed, since each update calls
        // UpdateAfterManualPropertyChange; materials are written every frame.
        if (alpha != appliedBeamAlpha)
        {
            PropBeamFade.Apply(beams, alpha);
            appliedBeamAlpha = alpha;
        }

        foreach (Material regularMaterial in regularMaterials)
        {
            Color c = regularMaterial.color;
            c.a = alpha;
            regularMaterial.color = c;
        }

        // Dissolve runs opposite to alpha: alpha 1 gives progress 0, alpha 0.25 gives 0.75.
        float dissolveProgress = 1 - alpha;
        foreach (Material disolveMaterial in disolveMaterials)
            disolveMaterial.SetFloat(DISSOLVE_PROGRESS, dissolveProgress);
    }

    private void RegisterMaterial(Material material)
    {
        // Only these two exact shader names count as dissolve; every other shader is faded by
        // color alpha.
        if (material.shader.name == ANIME_CHARACTER_SHADER || material.shader.name == LUX_CLOTH_DISSOLVE_SHADER)
            disolveMaterials.Add(material);
        else
            regularMaterials.Add(material);
    }
}
