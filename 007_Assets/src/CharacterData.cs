/*
 * Per-character component that gathers the references and runtime state for gaze, audio,
 * animation, cloth, dancing and outfits. Awake clears the animation-inited and speaking flags, and
 * OnDestroy releases the animation data and the cloth settings instance. In the editor it draws
 * gaze debug gizmos from the eyes and the blend-shape gaze state held in GazeData.
 */
using System.Collections.Generic;
using MagicaCloth2;
using UnityEngine;
using UnityEngine.Audio;

public class CharacterData : MonoBehaviour
{
    public ReviewModeData reviewModeData = new ReviewModeData();
    /// <summary>
    /// Forwards to BlendShapesGazeUtil's static field, so the gizmos and Eye.CurrentGazePos always
    /// use the same distance as the blend-shape conversion.
    /// </summary>
    public static float GAZE_DISTANCE => BlendShapesGazeUtil.GAZE_DISTANCE;

    public CharacterEyes eyes;
    public GazeData gazeData;
    public AudioSource aiAudioSource;
    public bool needPlayAudio;
    public ICharacterAudioPlayer characterAudioPlayer;

    public CharacterAnimationData animationData;
    public AudioMixerGroup silentAudioMixerGroup;

    public MagicaSettings magicaClothSettingsPrefab;
    public MagicaSettings magicaClothSettingsInstance;

    public DanceAnimations danceAnimations;

    public bool isSpeaking;
    public float totalAnimationDuration;
    public float totalAudioDuration;
    public float totalBlendShapesAnimationDuration;

    public float toCameraDistanceXZ;

    public List<CharacterEvent> characterEvents = new List<CharacterEvent>();
    public OutfitsCollectionData outfitsCollectionData;
    public CharacterOutfitData characterOutfitData;
    [HideInInspector] public CorrectiveBonesController correctiveBonesController;

    public static int EXPECTED_AUDIO_SAMPLE_RATE = 24_000;
    /// <summary>
    /// Samples per animation frame, using integer division. For example, at 30 fps this is 24000 /
    /// 30 = 800. Static fields initialise in declaration order, so the sample rate must stay
    /// declared above this line or it would read 0 here.
    /// </summary>
    public static int EXPECTED_AUDIO_FRAME_LENGTH = EXPECTED_AUDIO_SAMPLE_RATE / CharacterAnimationData.FPS;

    public void Awake()
    {
        animationData.inited = false;
        isSpeaking = false;
    }

    /// <summary>
    /// animationData is disposed unconditionally. The cloth settings object is destroyed only when
    /// an instance was assigned.
    /// </summary>
    public void OnDestroy()
    {
        animationData.Dispose();
        if (magicaClothSettingsInstance != null)
        {
            Destroy(magicaClothSettingsInstance.gameObject);
        }
    }
    
    /// <summary>
    /// Returns before drawing if either eye transform or the gaze data is unassigned, so the scene
    /// view does not throw on partially set-up characters.
    /// </summary>
    public void OnDrawGizmos()
    {
        if (eyes == null || !eyes.IsValid)
        {
            return;
        }

        if (gazeData == null) return;
        Eye leftEye = eyes.leftEye;
        Eye rightEye = eyes.rightEye;
        Vector3 leftEyePos = eyes.leftEye.eye.position;
        Vector3 rightEyePos = eyes.rightEye.eye.position;
        float sphereSize = eyes.gizmoSphereSize;

        // Target gaze points are drawn green while looking at the camera and red otherwise.
        // Current points are drawn smaller, at 0.6 of the sphere size.
        Gizmos.color = gazeData.blendShapesGazeData.lookAtCamera ? Color.green : Color.red;
        Gizmos.DrawSphere(gazeData.blendShapesGazeData.leftTargetGazePos, sphereSize);
        Gizmos.DrawSphere(gazeData.blendShapesGazeData.rightTargetGazePos, sphereSize);
        
        Gizmos.color = Color.yellow;
        Gizmos.DrawSphere(gazeData.blendShapesGazeData.leftCurrentGazePos, sphereSize * 0.6f);
        Gizmos.DrawSphere(gazeData.blendShapesGazeData.rightCurrentGazePos, sphereSize * 0.6f);
        
        Gizmos.color = Color.brown;
        // Each eye's stored forward direction is converted from eye-local to world space and drawn
        // GAZE_DISTANCE long from the eye.
        Gizmos.DrawLine(leftEyePos, leftEyePos + GAZE_DISTANCE * eyes.leftEye.eye.TransformDirection(eyes.leftEye.forwardDirLocalSpace));
        Gizmos.DrawLine(rightEyePos, rightEyePos + GAZE_DISTANCE * eyes.rightEye.eye.TransformDirection(eyes.rightEye.forwardDirLocalSpace));
        
        Gizmos.color = Color.blueViolet;
        // Shows the gaze actually in use: from the rotation pivot through the pupil when both are
        // set, otherwise along the eye's forward direction.
        Gizmos.DrawLine(rightEye.GazePivot.position, rightEye.CurrentGazePos);
        Gizmos.DrawLine(leftEye.GazePivot.position, leftEye.CurrentGazePos);
    }
}
