/*
 * Scene-level component holding the camera, character, backgrounds, effects, volume, configurator
 * and visual-state references, an init-timeout override, and runtime background colour state. The
 * fields backgroundAlpha and characterHeightCameras are NonSerialized, so Unity neither saves nor
 * restores them.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
using Toggle = UnityEngine.UI.Toggle;

public class SceneData : MonoBehaviour
{
    public ReviewModeData reviewModeData = new ReviewModeData();
    
    public bool overrideSceneInitTimeout;
    public float initTimeout;

    public Camera mainCamera;
    public CharacterData characterData;
    public SceneBackgroundsData sceneBackgroundsData;
    public EffectsData effectsData;
    public Volume volume;
    /// <summary>
    /// Inspector range 1..25 for the background colour decay rate.
    /// </summary>
    [Range(1f, 25f)] public float backgroundColorDecay = 8;
    public AnimateAppConfigurator animateAppConfigurator;
    public SceneVisualStateData sceneVisualStateData;
    [Header("Runtime data")]
    public VolumeProfile defaultProfile;
    public Color defaultBackgroundColor;
    public Color targetBackgroundColor;
    [System.NonSerialized] public float backgroundAlpha;
    [HideInInspector] public bool inited;
    public ISceneEventListener sceneEventListener;
    [System.NonSerialized]
    public CharacterHeightCamerasData characterHeightCameras = new CharacterHeightCamerasData();
}
