using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

/// <summary>
/// Stores data for a scene to orchestrate all backgrounds (including instantiation & fading).
/// </summary>
public class SceneBackgroundsData : MonoBehaviour
{
    /// <summary>
    /// Active while review mode is playing back a review animation.
    /// </summary>
    public ReviewModeData reviewModeData;
    /// <summary>
    /// Parent to instantiate dynamic backgrounds under.
    /// </summary>
    public Transform backgroundContainer;
    /// <summary>
    /// Parent to instantiate backgrounds used during review animation playback under.
    /// </summary>
    public Transform reviewBackgroundContainer;

    /// <summary>
    /// Statically placed backgrounds.
    /// </summary>
    public List<CharacterBackgroundBase> backgrounds;
    /// <summary>
    /// Background to instantiate dynamically.
    /// </summary>
    public DynamicCharacterBackground dynamicBackgroundPrefab;
    /// <summary>
    /// ScriptableObject with the available backgrounds from assets as native types.
    /// </summary>
    public BackgroundCollection backgroundCollection;

    /// <summary>
    /// Which timings to use.
    /// </summary>
    [Min(0)] public CharacterBackgroundTimingMode timingMode;
    /// <summary>
    /// Whether new background should ignore the depth to render seamlessly.
    /// </summary>
    public bool ignoreDepth;

    /// <summary>
    /// Optional directional light shared by some or all backgrounds. Each
    /// background writes its preferred directional state into the scene light
    /// while it is visible.
    /// </summary>
    [Tooltip("Single directional light shared by all backgrounds. When empty, background directionals are left untouched.")]
    public Light sharedLight;
    /// <summary>Scene defaults captured from sharedLight when the scene initializes.</summary>
    public SharedLightState sharedLightDefaults;
    /// <summary>Starting point of the current shared-light transition.</summary>
    public SharedLightState sharedLightFrom;

    /// <summary>
    /// Background used when the user is dressed in an iOS non-default outfit.
    /// </summary>
    public DressedOutfitBackground dressedOutfitBackground;

    /// <summary>
    /// Dynamic timings for normal animation and other events.
    /// </summary>
    public CharacterBackgroundTimings normalTimings = new CharacterBackgroundTimings
    {
        fadeInDuration = 1.0f,
        fadeOutDuration = 3.0f
    };
    /// <summary>
    /// Dynamic timings for when the animation quit-talking animation beginning.
    /// </summary>
    public CharacterBackgroundTimings quickTimings = new CharacterBackgroundTimings
    {
        fadeInDuration = 0.5f,
        fadeOutDuration = 0.5f
    };

    /// <summary>
    /// Storage for loading and using all assets.
    /// </summary>
    public IdToAssetStorage assetStorage;
    /// <summary>
    /// Timing when backgrounds were changed.
    /// </summary>
    public BackgroundsTimestamps timestamps;
    /// <summary>
    /// Data for loading next background until all parts are finished loading.
    /// </summary>
    public BackgroundData? loadingNextBackground;
    /// <summary>
    /// Value for <see cref="BackgroundData.isImmediate"/> of <see cref="loadingNextBackground"/>.
    /// </summary>
    public bool loadingNextIsImmediate;
    /// <summary>
    /// All backgrounds that are hidden, because another background should be shown
    /// until another background is loaded.
    /// </summary>
    public readonly Stack<BackgroundID> hiddenBackgroundIDs = new Stack<BackgroundID>();
    /// <summary>
    /// All backgrounds that should be disposed/destroyed soon.
    /// </summary>
    public readonly List<BackgroundData> backgroundsToDestroy = new List<BackgroundData>();
    /// <summary>
    /// Backgrounds that we want to use for <see cref="reviewModeData"/>.
    /// </summary>
    public readonly Dictionary<BackgroundID, CharacterBackgroundBase> reviewBackgrounds = new Dictionary<BackgroundID, CharacterBackgroundBase>();

    /// <summary>
    /// Backgrounds that are currently unloading (and are fading out).
    /// </summary>
    public readonly List<BackgroundData> unloadingBackgrounds = new List<BackgroundData>();
    /// <summary>
    /// Currently active background that should never be <see langword="null"/>.
    /// </summary>
    public BackgroundData activeBackground = new BackgroundData
    {
        id = new BackgroundID(int.MaxValue),
    };

    /// <summary>
    /// Current counter for dynamic backgrounds - updated when loading of next background starts.
    /// </summary>
    public int dynamicIdCounter = -1;
    /// <summary>
    /// Current counter for static backgrounds - contained in <see cref="backgrounds"/> only.
    /// </summary>
    public int staticIdCounter = 1;
    /// <summary>
    /// Maps prefab <see cref="GameObject"/> to <see cref="BackgroundID"/>.
    /// </summary>
    public Dictionary<CharacterBackgroundBase, BackgroundID> prefabToId = new Dictionary<CharacterBackgroundBase, BackgroundID>();
    /// <summary>
    /// Maps <see cref="BackgroundID"/> to prefab <see cref="GameObject"/>.
    /// </summary>
    public Dictionary<BackgroundID, CharacterBackgroundBase> idToPrefab = new Dictionary<BackgroundID, CharacterBackgroundBase>();

    /// <summary>
    /// Loaded & instantiated background that we can use as is.
    /// </summary>
    public struct BackgroundData : IDisposable
    {
        /// <summary>
        /// The instantiated background behind <see cref="SceneBackgroundsData.dynamicBackgroundPrefab"/>.
        /// </summary>
        public CharacterBackgroundBase component;
        /// <summary>
        /// Whether the background was instantiated or comes from scene used.
        /// </summary>
        public bool isInstantiated;
        /// <summary>
        /// Current fade, from 0 to 1 only.
        /// </summary>
        public float fadeValue;
        /// <summary>
        /// Time since instantiation of this background.
        /// </summary>
        public float timeAlive;
        /// <summary>
        /// <see cref="BackgroundID"/> of this background.
        /// </summary>
        public BackgroundID id;
        /// <summary>
        /// Time scale   of <inheritdoc cref="CharacterBackgroundsCommon.GetFrameTime"/>.
        /// </summary>
        public float timeScale;

        /// <summary>
        /// default(BackgroundData) leaves timeScale at 0 and component null. This constructor
        /// starts the background fully faded out with timeScale 1.
        /// </summary>
        public BackgroundData(CharacterBackgroundBase component, bool isInstantiated, BackgroundID id)
        {
            this.component = component;
            this.isInstantiated = isInstantiated;
            fadeValue = 0;
            timeAlive = 0;
            this.id = id;
            timeScale = 1;
        }

        /// <summary>
        /// component must be set. The placeholder in activeBackground has none.
        /// </summary>
        public void Dispose()
        {
            component.gameObject.SetActive(false);
            // Scene-placed and dynamic (negative id) backgrounds are only deactivated. Only
            // instantiated ones with a non-negative id are destroyed.
            if (isInstantiated && !id.IsDynamic)
            {
                // Destruction is deferred to the end of the frame.
                Object.Destroy(component.gameObject);
            }
        }
    }

    /// <summary>
    /// Mode of this <see cref="SceneBackgroundsData"/> that indicates how backgrounds are loaded.
    /// </summary>
    public enum Mode
    {
        /// <summary>
        /// Explicit values keep stored numbers stable if members are reordered.
        /// </summary>
        Default = 0,
        Review = 1,
    }

    /// <summary>
    /// Id for backgrounds - a normal number to point to <see cref="backgrounds"/> and a negative number
    /// for dynamically instantiated background from <see cref="assetStorage"/>.
    /// </summary>
    public readonly struct BackgroundID : IEquatable<BackgroundID>
    {
        public BackgroundID(int id)
        {
            this.Value = id;
        }

        public int Value { get; }

        /// <summary>
        /// Whether the id is a dynamic id.
        /// </summary>
        public bool IsDynamic => Value < 0;

        /// <inheritdoc />
        public bool Equals(BackgroundID other)
        {
            // Dictionary lookups use this Equals and GetHashCode, so both must depend on Value
            // alone.
            return Value == other.Value;
        }

        /// <inheritdoc />
        public override int GetHashCode()
        {
            return Value.GetHashCode();
        }

        /// <inheritdoc />
        public override string ToString()
        {
            return Value.ToString();
        }
    }

    /// <summary>
    /// Gets names of all backgrounds on demand (for use inside JNI).
    /// </summary>
    public string[] GetNames()
    {
        var names = new string[backgrounds.Count];
        for (int i = 0; i < backgrounds.Count; i++)
        {
            // Null entries become empty strings, so every name keeps the index of its background.
            names[i] = backgrounds[i] != null ? backgrounds[i].name : string.Empty;
        }
        return names;
    }
}
