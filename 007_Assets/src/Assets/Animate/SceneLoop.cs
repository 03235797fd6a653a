/*
 * Runs one loaded character scene. Start wires backgrounds, effects, the default environment and
 * the character, waits for every scene configurator, then marks sceneData inited. Update does
 * nothing until that flag is set. After that, each frame it drives the character controllers,
 * height cameras, dance, effects and backgrounds, applies outfit-change events, eases the camera
 * background colour toward its target and pushes visual state to SceneVisualStateController.
 * Outfit changes set both the volume profile and the target background colour, falling back to the
 * defaults captured at start. OnDestroy calls the shared DisposeShared methods of the audio,
 * blend-shape and animation data.
 */
using System;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Rendering;

public class SceneLoop : MonoBehaviour
{
    /// <summary>
    /// Assigned by SceneLoader when a scene reaches INITED and cleared when its last scene unloads.
    /// </summary>
    public static SceneLoop INSTANCE;

    public SceneData sceneData;

    //Initialize all data
    public async void Start()
    {
        //Prepare background activation
        var backgroundsData = sceneData.sceneBackgroundsData;
        // One ReviewModeData instance is shared by the scene, backgrounds, effects and, in
        // InitCharacter, the character, so all of them read the same review-mode state.
        var reviewModeData = new ReviewModeData();
        sceneData.reviewModeData = reviewModeData;

        if (backgroundsData != null)
        {
            backgroundsData.reviewModeData = reviewModeData;
            SceneBackgroundsController.Init(backgroundsData);
        }
        
        SceneEffectsController.InitEffects(sceneData.effectsData, reviewModeData);
        // Must run before InitCharacter, because the outfit settings applied there fall back to
        // the defaults captured here.
        InitDefaultEnvironmentSettings();
        await InitCharacter();
        // Runs after InitCharacter, so the mesh is measured only once the launch configurator has
        // finished.
        InitCharacterHeightCameras();
        
        ISceneConfigurator[] sceneConfigurators = gameObject.GetComponentsInChildren<ISceneConfigurator>();

        var setupIsFinished = false;

        // Wait for all ISceneConfigurator.'IsConfigured' to become 'true'
        while (!setupIsFinished)
        {
            // Yields before the first check, so configurators get at least one frame. The loop
            // ends only when every configurator reports IsConfigured; with none found it ends
            // after one yield.
            await Task.Yield();
            setupIsFinished = true;

            for (int i = 0; i < sceneConfigurators.Length; i++)
            {
                setupIsFinished &= sceneConfigurators[i].IsConfigured;
            }
        }

        // Signal native API that visual scene state is ready
        SceneVisualStateController.Init(sceneData);

        // Set last because it opens Update, and UpdateData needs the sceneVisualStateData
        // component that the Init call above creates.
        sceneData.inited = true;
    }

    //Dispose all native memory
    private void OnDestroy()
    {
        Debug.Log("Unity: Scene loop quit");
        AIAudioData.DisposeShared();
        AIBlendShapesData.DisposeShared();
        AIAnimationData.DisposeShared();
    }

    private void OnApplicationQuit()
    {
        NativeApiDelegateImpl.FreeGCHangles();
    }

    //Update all components in loop
    public void Update()
    {
        if (!sceneData.inited)
            return;

        // A throw skips the rest of this frame's update, but the scene keeps updating on the next frames.
        try
        {
        
        var characterData = sceneData.characterData;
        var camera = sceneData.mainCamera;

        if (characterData != null)
        {
            if (characterData.animationData.inited)
            {
                AICharacterController.UpdateCharacter(characterData, camera);
                UpdateCharacterHeightCameras(characterData);
                CharacterDanceController.UpdateData(characterData);
                SceneEffectsController.UpdateEffects(sceneData.effectsData);
                SceneBackgroundsController.UpdateBackgrounds(sceneData.sceneBackgroundsData);

                // Only OutfitChangedEvent is handled. Any other event type throws, and the catch
                // below then skips the background colour and visual-state steps for this frame.
                foreach (var characterEvent in characterData.characterEvents)
                {
                    if (characterEvent is OutfitChangedEvent outfitChangedEvent)
                    {
                        ApplyOutfitEnvironmentSettings(outfitChangedEvent.NewOutfit);
                        PublishOutfitToAnimator(outfitChangedEvent.NewOutfit);
                    }
                    else
                    {
                        throw new ArgumentOutOfRangeException("characterEvent");
                    }
                }
            }
        }

        // Lerps from the camera's current colour, so over many frames it eases toward the target
        // at a rate set by backgroundColorDecay. Alpha is not blended but overwritten with
        // backgroundAlpha every frame.
        var backgroundColor = Color.Lerp(
            camera.backgroundColor,
            sceneData.targetBackgroundColor,
            AnimationUtil.GetInterpolationFactor(sceneData.backgroundColorDecay));
        backgroundColor.a = sceneData.backgroundAlpha;
        camera.backgroundColor = backgroundColor;

        SceneVisualStateController.UpdateData(sceneData);
        }
        catch (Exception e)
        {
            UpdateLoopGuard.Report("SceneLoop.Update", e);
        }
    }

    public void LateUpdate()
    {
        // No inited check here, so this runs every frame during setup as well.
        AICharacterController.LateUpdateCharacter(sceneData.characterData);
    }

    /// <summary>
    /// Initializes all data of character.
    /// </summary>
    private async Task InitCharacter()
    {
        var characterData = sceneData.characterData;
        if (characterData == null) return;

        characterData.reviewModeData = sceneData.reviewModeData;
        AICharacterController.Init(characterData, sceneData.mainCamera);
        CharacterDanceController.Init(characterData);
        // Check animator states controller data (need to collect animator controller data)
        // specifically, this part remains not automatic intentionally,
        // we have to add it manually and clean it up manually after using animator controller feature
        CheckAnimatorStatesData(characterData);
        AnimatorStatesController.Init(characterData.animationData.animatorStatesData);

        // The outfit worn at start is applied the same way as a later OutfitChangedEvent.
        if (characterData.characterOutfitData != null && characterData.characterOutfitData.dressedOutfit != null)
        {
            ApplyOutfitEnvironmentSettings(characterData.characterOutfitData.dressedOutfit.outfit);
            PublishOutfitToAnimator(characterData.characterOutfitData.dressedOutfit.outfit);
        }

        var launchConfigurator = characterData.GetComponent<ILaunchConfigurator>();

        // Scene setup waits until IsConfigured is true; without an ILaunchConfigurator on the
        // character, this returns at once.
        launchConfigurator?.Configure(sceneData);

        if (launchConfigurator != null)
        {
            while (!launchConfigurator.IsConfigured)
            {
                await Task.Yield();
            }
        }
    }

    // Sizes every fixed shot to the character's measured height, so a shorter character fills the frame
    // instead of sitting small in it. Does nothing without an app configurator or a character.
    private void InitCharacterHeightCameras()
    {
        AnimateAppConfigurator animateConfigurator = sceneData.animateAppConfigurator;
        CharacterData characterData = sceneData.characterData;
        if (animateConfigurator == null || characterData == null) return;

        BonesMapping bonesMapping = characterData.animationData.bonesMapping;
        // Bounds are measured against the binding-pose transform, and only the height (y size) is
        // passed on.
        Bounds bounds = CharacterMeshBounds.Measure(characterData.gameObject, bonesMapping.bindingPose.transform);
        CharacterHeightCamerasController.Init(sceneData.characterHeightCameras, animateConfigurator.gameObject, bounds.size.y);
    }

    private void UpdateCharacterHeightCameras(CharacterData characterData)
    {
        Unity.Mathematics.float3 worldLift = RestOffsetController.WorldLift(characterData.animationData);
        CharacterHeightCamerasController.Apply(sceneData.characterHeightCameras, worldLift);
    }

    /// <summary>
    /// CheckAnimatorStatesData
    /// </summary>
    private void CheckAnimatorStatesData(CharacterData characterData)
    {
        // Only characters with an animator-controller node get AnimatorStatesData. An assigned
        // field is kept, then an existing component is reused, and a new one is added only as a
        // last resort.
        if (characterData.animationData.hasAnimatorControllerNode)
        {
            if (characterData.animationData.animatorStatesData == null)
            {
                characterData.animationData.animatorStatesData = characterData.gameObject.GetComponent<AnimatorStatesData>();
            }

            if (characterData.animationData.animatorStatesData == null)
            {
                characterData.animationData.animatorStatesData = characterData.gameObject.AddComponent<AnimatorStatesData>();
            }
        }
    }

    /// <summary>
    /// Change active camera
    /// </summary>
    public static void ChangeActiveCamera(SceneData sceneData, int cameraIndex, bool immediate = false)
    {
        var animateAppConfigurator = sceneData.animateAppConfigurator;
        if (animateAppConfigurator == null) return;
        
        // Does nothing when there is no configurator or when the active root has no
        // ActiveCameraController.
        var activeCameraController = animateAppConfigurator.GetActiveRoot().GetComponent<ActiveCameraController>();
        if (activeCameraController == null) return;
        
        activeCameraController.ChangeActive(cameraIndex, immediate);
    }

    /// <summary>
    /// InitDefaultEnvironmentSettings
    /// </summary>
    private void InitDefaultEnvironmentSettings()
    {
        var camBackColor = sceneData.mainCamera.backgroundColor;
        sceneData.defaultBackgroundColor = camBackColor;
        sceneData.targetBackgroundColor = camBackColor;

        if (sceneData.volume != null)
        {
            sceneData.defaultProfile = sceneData.volume.sharedProfile;
        }
    }

    private void PublishOutfitToAnimator(Outfit outfit)
    {
        Animator animator = sceneData.characterData.animationData.animator;
        if (animator == null) return;

        // Added on first use, so later outfit changes update the same component.
        if (!animator.TryGetComponent(out AnimatorOutfitState outfitState))
        {
            outfitState = animator.gameObject.AddComponent<AnimatorOutfitState>();
        }

        // A null outfit publishes an empty id.
        outfitState.outfitId = outfit == null ? string.Empty : outfit.id;
    }

    /// <summary>
    /// ApplyOutfitEnvironmentSettings
    /// </summary>
    private void ApplyOutfitEnvironmentSettings(Outfit outfit)
    {
        if (sceneData.volume != null)
        {
            // A null outfit, or an outfit without its own profile, restores the default profile
            // captured at start.
            sceneData.volume.sharedProfile = outfit == null ? sceneData.defaultProfile : (outfit.volumeProfile == null ? sceneData.defaultProfile : outfit.volumeProfile);
        }

        // The outfit colour is used only when overrideBackgroundColor is set; otherwise the
        // default colour captured at start is the target.
        sceneData.targetBackgroundColor = outfit == null ? sceneData.defaultBackgroundColor : (outfit.overrideBackgroundColor ? outfit.backgroundColor : sceneData.defaultBackgroundColor);
    }
}
