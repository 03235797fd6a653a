/*
 * Dresses and undresses a character at runtime by instancing an outfit prefab's skinned renderers
 * onto the character's skeleton and then re-pointing the pieces that depend on them (constraints,
 * VFX particle shapes, MagicaCloth, timelines, color controller, corrective blendshapes and bones)
 * from prefab objects to the new copies. PutOn first calls TakeOff for the same slot, then builds
 * a DressedOutfit and two lookup tables, nameToBone and rendererMap, which every later remap step
 * reads. TakeOff destroys what that DressedOutfit recorded and resets body materials, RBF data and
 * rest offsets. Changes made during live play are logged against the current review frame, and
 * UpdateData trims or replays that log so review playback shows what was worn at each frame. Init
 * must run before LoadAndPutOn, because it creates and fills the asset storage that call reads.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MagicaCloth2;
using Plugins.AnimeShader.Runtime;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;
using UnityEngine.Timeline;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

public class CharacterOutfitsController
{
    /// <summary>
    /// Replaces any earlier asset storage with a new one filled from the collection's outfit and
    /// hair lists. It then applies the character-level side effects of what is already worn,
    /// without instancing anything again: the cloth gets its RBF data, corrective bones and rest
    /// offset. Each worn slot also gets a frame-0 log entry, so the review log starts with what was
    /// on at the beginning.
    /// </summary>
    public static void Init(CharacterData characterData)
    {
        var characterOutfitData = characterData.characterOutfitData;
        var outfitsCollectionData = characterData.outfitsCollectionData;
        outfitsCollectionData.assetStorage = new IdToAssetStorage();
        var collection = outfitsCollectionData.outfitCollection;
        IdToAssetStorage.Fill(outfitsCollectionData.assetStorage, collection.outfits, collection.outfitsIds);
        IdToAssetStorage.Fill(outfitsCollectionData.assetStorage, collection.hairs, collection.hairsIds);

        if (!characterOutfitData.IsDressedOutfitNull())
        {
            SetupRBF(characterData, characterOutfitData.dressedOutfit.outfit, OutfitType.CLOTH);
            // Init has no name table from PutOn to reuse, so one is built from the character's own
            // skeleton. The corrective-bone solvers are cloned against it.
            var nameToBone = CorrectiveBonesOutfitUtil.BuildNameToBone(characterOutfitData.rootBone);
            SetupCorrectiveBones(characterData, characterOutfitData.dressedOutfit.outfit, OutfitType.CLOTH, nameToBone);
            SetupRestOffset(characterData, characterOutfitData.dressedOutfit.outfit, OutfitType.CLOTH);
            // The cloth entry is logged with white, while the hair entry below records the stored
            // hair color.
            characterOutfitData.clothReviewTimestamps.Add(
                new CharacterOutfitData.OutfitReviewTimestamp(characterOutfitData.dressedOutfit.outfit, Color.white, 0));
        }

        var dressedOutfit = characterOutfitData.dressedHair;
        if (dressedOutfit != null)
        {
            if (dressedOutfit.outfitColorController != null)
            {
                // Pushes the saved hair color into the already-instanced color controller, so the
                // worn hair matches the log entry added below.
                dressedOutfit.outfitColorController.targetColor = characterOutfitData.hairColor;
            }

            characterOutfitData.hairReviewTimestamps.Add(
                new CharacterOutfitData.OutfitReviewTimestamp(dressedOutfit.outfit, characterOutfitData.hairColor, 0));
        }
    }

    /// <summary>
    /// Colors count as equal when the RGBA difference vector has length at most 0.001. For example,
    /// (1,0,0,1) against (1,0,0.0005,1) gives 0.0005 and counts as equal. Callers use this to skip
    /// redundant targetColor writes.
    /// </summary>
    public static bool AreColorsEquals(Color color1, Color color2) 
        => ((Vector4)(color1 - color2)).magnitude <= 0.001f;

    /// <summary>
    /// Keeps what is worn in step with the review log, once per call. In review mode it re-dresses
    /// to the entry for the frame being viewed. In live mode it drops entries older than the
    /// playback buffer. On the first live call after review mode ends, it also restores the outfits
    /// that were active at the last live frame.
    /// </summary>
    public static void UpdateData(CharacterData characterData)
    {
        var characterOutfitData = characterData.characterOutfitData;
        // Characters without outfit data or a collection are skipped silently.
        if (characterOutfitData == null || characterData.outfitsCollectionData == null)
        {
            return;
        }

        var reviewModeData = characterData.reviewModeData;
        var animationData = characterData.animationData;
        var dressedOutfit = characterOutfitData.dressedOutfit;
        var dressedHair = characterOutfitData.dressedHair;
        // PutOn never appends to the log from this branch, because its logging is gated on
        // reviewAnimationMode being off.
        if (reviewModeData.reviewAnimationMode)
        {
            int reviewFrame = reviewModeData.currentReviewFrameIndex;
            // FindOutfit fails only when the log is empty, which is reported as an error.
            if (FindOutfit(reviewFrame, characterOutfitData.clothReviewTimestamps, out var timestamp))
            {
                // For cloth only the asset reference is compared, so a logged color change on the
                // same cloth is not re-applied here, unlike hair below.
                if (dressedOutfit.outfit != timestamp.outfit)
                {
                    PutOn(characterData, timestamp.outfit, OutfitType.CLOTH, timestamp.color);
                }
            }
            else
            {
                Debug.LogError($"Unity: Couldn't find outfit for review frame {reviewFrame}");
            }

            if (FindOutfit(reviewFrame, characterOutfitData.hairReviewTimestamps, out timestamp))
            {
                if (dressedHair.outfit != timestamp.outfit)
                {
                    PutOn(characterData, timestamp.outfit, OutfitType.HAIR, timestamp.color);
                }
                else if (dressedHair.outfitColorController != null)
                {
                    // For the same hair asset only the tint is updated, and only when it differs
                    // by more than the AreColorsEquals tolerance.
                    if (!AreColorsEquals(dressedHair.outfitColorController.targetColor, timestamp.color))
                    {
                        dressedHair.outfitColorController.targetColor = timestamp.color;
                    }
                }
            }
        }
        else
        {
            int lastFrame = animationData.LastReviewFrameNumber;
            // Entries older than the playback buffer can no longer be reviewed. For example, if
            // the capacity were 300, a last frame of 500 gives a cutoff of 200.
            int cutoffFrame = lastFrame - CharacterAnimationData.PLAYBACK_BUFFER_FRAME_CAPACITY;
            // Remove old timestamps
            RemoveOldTimestamps(characterOutfitData.clothReviewTimestamps, cutoffFrame);
            RemoveOldTimestamps(characterOutfitData.hairReviewTimestamps, cutoffFrame);

            // Update dressed outfits
            if (reviewModeData.reviewAnimationModeJustChanged)
            {
                // While review mode was on, the worn outfit may have been switched to the one for
                // the reviewed frame. The entry active at lastFrame is re-applied with
                // ignoreReviewWriting, so this restore is not logged as a new change.
                if (FindOutfit(lastFrame, characterOutfitData.clothReviewTimestamps, out var timestamp))
                {
                    if (dressedOutfit.outfit != timestamp.outfit)
                    {
                        PutOn(characterData, timestamp.outfit, OutfitType.CLOTH, timestamp.color, ignoreReviewWriting: true);
                    }
                }
                else
                {
                    Debug.LogError($"Unity: Couldn't find outfit for review frame {lastFrame}");
                }

                if (FindOutfit(lastFrame, characterOutfitData.hairReviewTimestamps, out timestamp))
                {
                    if (dressedHair.outfit != timestamp.outfit)
                    {
                        PutOn(characterData, timestamp.outfit, OutfitType.HAIR, timestamp.color, ignoreReviewWriting: true);
                    }
                    else if (dressedHair.outfitColorController != null && !AreColorsEquals(dressedHair.outfitColorController.targetColor, timestamp.color))
                    {
                        dressedHair.outfitColorController.targetColor = timestamp.color;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Removes the entries that are no longer needed, but keeps the newest entry older than the
    /// cutoff, because it still tells what was worn at the cutoff frame. Example: frames [0, 50,
    /// 120, 200] with cutoff 150. The backward scan stops at index 2 (frame 120), indices 0 and 1
    /// are removed, and [120, 200] remain. When that index is 0, or no entry is older than the
    /// cutoff, nothing is removed.
    /// </summary>
    private static void RemoveOldTimestamps(List<CharacterOutfitData.OutfitReviewTimestamp> reviewTimestamps,
        int cutoffFrame)
    {
        int lastOldIndex = -1;
        for (int i = reviewTimestamps.Count - 1; i >= 0; i--)
        {
            var timestamp = reviewTimestamps[i];
            if (timestamp.reviewFrame < cutoffFrame)
            {
                lastOldIndex = i;
                break;
            }
        }

        if (lastOldIndex > 0)
        {
            reviewTimestamps.RemoveRange(0, lastOldIndex);
        }
    }

    /// <summary>
    /// Scans from the end and returns the newest entry whose frame is strictly before reviewFrame,
    /// so an entry logged at exactly that frame is not chosen. Example: with frames [0, 120, 200],
    /// frame 200 gives 120 and frame 100 gives 0. If no entry qualifies (frame 0 in that example),
    /// the oldest entry is returned instead. It returns false, with timestamp left at default, only
    /// when the list is empty.
    /// </summary>
    private static bool FindOutfit(int reviewFrame, List<CharacterOutfitData.OutfitReviewTimestamp> reviewTimestamps, out CharacterOutfitData.OutfitReviewTimestamp timestamp)
    {
        for (int i = reviewTimestamps.Count - 1; i >= 0; i--)
        {
            var reviewTimestamp = reviewTimestamps[i];
            if (reviewTimestamp.reviewFrame < reviewFrame)
            {
                timestamp = reviewTimestamp;
                return true;
            }
        }

        if (reviewTimestamps.Count > 0)
        {
            timestamp = reviewTimestamps[0];
            return true;
        }

        timestamp = default;
        return false;
    }

    /// <summary>
    /// Loads an outfit by id from the storage built in Init, dresses it and reports the result to
    /// the native side. Success sends SendOutfitChanged; an empty id or a null asset sends
    /// SendOutfitLoadingFailed. The default color is transparent black, with all components 0.
    /// </summary>
    public static async Task LoadAndPutOn(string id, CharacterData characterData, OutfitType outfitType, Color color = default)
    {
        if (string.IsNullOrEmpty(id))
        {
            Debug.LogError("Unity: Cloth with empty id");
            WardrobeNativeApi.SendOutfitLoadingFailed(id, (int)outfitType);

            return;
        }
        OutfitsCollectionData outfitCollectionBehaviour = characterData.outfitsCollectionData;
        // The scene is captured before the await so the check below can tell whether the
        // character's scene stopped being valid during the load.
        Scene scene = characterData.gameObject.scene;

        Outfit outfit = await IdToAssetStorage.LoadAsset<Outfit>(id, outfitCollectionBehaviour.assetStorage);

        // If the scene is no longer valid, nothing is dressed and no message is sent to the native
        // side.
        if(!scene.IsValid())
        {
            return;
        }

        if (outfit != null)
        {
            PutOn(characterData, outfit, outfitType, color);
            WardrobeNativeApi.SendOutfitChanged(id, (int)outfitType);
        }
        else
        {
            WardrobeNativeApi.SendOutfitLoadingFailed(id, (int)outfitType);
        }
    }

    /// <summary>
    /// Replaces whatever occupies the slot with a fresh instance of the outfit. The order matters:
    /// TakeOff runs first, then renderers are instanced while nameToBone and rendererMap are built,
    /// and the slot is assigned. Only after that are bones, VFX, cloth, color, timelines, materials
    /// and solvers re-pointed through those two tables. A log entry is added only in live play
    /// mode, and only when ignoreReviewWriting is false.
    /// </summary>
    public static void PutOn(CharacterData characterData, Outfit outfit, OutfitType outfitType, Color color = default, bool ignoreReviewWriting = false)
    {
        // An outfit with no render data is ignored entirely, and whatever is in that slot stays
        // on.
        if (outfit.renderDatas.Count <= 0)
        {
            return;
        }

        if (outfitType == OutfitType.CLOTH)
        {
            // The event is queued before TakeOff so the previous cloth is still known; it may be
            // null.
            var prevCloth = characterData.characterOutfitData.dressedOutfit?.outfit;
            var event_outfitChanged = new OutfitChangedEvent(outfit, prevCloth);
            characterData.characterEvents.Add(event_outfitChanged);
        }

        var reviewModeData = characterData.reviewModeData;
        var characterOutfitData = characterData.characterOutfitData;
        // TakeOff reads the slot's current DressedOutfit, so it has to run before SetDressedOutfit
        // overwrites that slot below.
        TakeOff(characterData, outfitType);
        var dressedOutfit = new DressedOutfit(outfit);

        // nameToBone maps names to transforms that later steps substitute for same-named prefab
        // objects; it is passed to CreateMeshRenderer. rendererMap maps each prefab renderer to
        // its instanced copy. Every remap step below reads one or both tables.
        Dictionary<string, Transform> nameToBone = new Dictionary<string, Transform>();
        Dictionary<Renderer, Renderer> rendererMap = new Dictionary<Renderer, Renderer>();

        var outfitsRoot = characterOutfitData.root;
        foreach (var renderData in outfit.renderDatas)
        {
            foreach (var sourceMeshRenderer in renderData.skinnedMeshRenderers)
            {
                var newMeshRenderer = DressableCharacter.CreateMeshRenderer(
                    sourceMeshRenderer, characterOutfitData.rootBone, renderData.rootBone,
                    dressedOutfit.addedBones, nameToBone);
                dressedOutfit.meshRenderers.Add(newMeshRenderer);
                // worldPositionStays keeps the renderer's world placement while moving it under
                // the shared outfits root.
                newMeshRenderer.transform.SetParent(outfitsRoot, worldPositionStays: true);
                // Dictionary.Add throws if the same source renderer appears twice across
                // renderDatas.
                rendererMap.Add(sourceMeshRenderer, newMeshRenderer);

                var animeRenderController = characterOutfitData.animeRenderController;
                if (animeRenderController != null)
                {
                    // Registers the copy with the anime render controller; TakeOff removes it
                    // again.
                    animeRenderController.allRenderers.Add(newMeshRenderer);
                }
            }
        }

        // The slot is assigned before the remaps, so the hide-hair check below sees the new outfit
        // in its slot.
        SetDressedOutfit(dressedOutfit, outfitType, characterOutfitData);

        foreach (var bone in dressedOutfit.addedBones)
        {
            // Constraint sources and SmoothFollow targets under each added bone are re-pointed by
            // name through nameToBone.
            RemapConstraintSources(bone, nameToBone);
        }

        SetupVFX(outfit, dressedOutfit, outfitsRoot, rendererMap, nameToBone);
        SetupMagica(outfitsRoot, outfit.magicaClothRoot, rendererMap, nameToBone, dressedOutfit);
        SetupColor(dressedOutfit, rendererMap, color, outfitsRoot);

        // Each timeline is cloned, and each output track is rebound by the name of its current
        // binding. A name found in nameToBone binds that bone's GameObject; anything else,
        // including no binding, is cleared to null.
        foreach (var timeline in outfit.timelines)
        {
            var playableDirector = CreateTimeline(timeline);
            if (playableDirector.playableAsset is TimelineAsset timelineAsset)
            {
                foreach (var track in timelineAsset.GetOutputTracks())
                {
                    Object sourceObject = playableDirector.GetGenericBinding(track);
                    Object targetObject;

                    if (sourceObject != null && nameToBone.TryGetValue(sourceObject.name, out Transform bone))
                    {
                        targetObject = bone.gameObject;
                    }
                    else
                    {
                        targetObject = null;
                    }

                    playableDirector.SetGenericBinding(track, targetObject);
                }
            }
            dressedOutfit.timelines.Add(playableDirector);
        }
        
        // Runs once the renderers exist. It sets the per-part material overrides and the flag that
        // RestoreBodyMaterials checks.
        ApplyOverrideBodyMaterials(characterOutfitData, outfit, dressedOutfit);

        // IOutfitCustomLogic components on the outfit prefab receive the finished DressedOutfit
        // after the standard wiring. TakeOff calls their TakeOff counterpart.
        var customLogicScripts = outfit.GetComponents<IOutfitCustomLogic>();
        foreach (var customLogic in customLogicScripts)
        {
            customLogic.PutOn(characterOutfitData, outfit, dressedOutfit);
        }

        // Copied before the hide-hair check below, which reads the flag from the slot's
        // DressedOutfit.
        dressedOutfit.hideHairRequired = outfit.hideHairRequired; 
        // RBF data, corrective bones and rest offset apply only to CLOTH; each helper returns
        // early for HAIR.
        SetupRBF(characterData, outfit, outfitType);
        SetupCorrectiveBones(characterData, outfit, outfitType, nameToBone);
        SetupRestOffset(characterData, outfit, outfitType);
        // Hides the hair renderers when the worn cloth asks for it. This also runs when hair is
        // put on under such cloth, so the new hair starts hidden; taking that cloth off re-enables
        // it.
        if (characterOutfitData.dressedOutfit != null && 
            characterOutfitData.dressedHair != null && 
            characterOutfitData.dressedOutfit.hideHairRequired)
        {
            foreach (var mesh in characterOutfitData.dressedHair.meshRenderers)
            {
                mesh.enabled = false;
            }
        }

        // Runs after renderers and bones are final, because it looks up both tables.
        SetupCorrectiveBlendshapes(outfit, dressedOutfit, nameToBone, rendererMap, outfitsRoot);

        // Logs the change at the current review frame for later replay. It is skipped during
        // review playback, in edit mode, and for the restores UpdateData makes.
        if (!reviewModeData.reviewAnimationMode && Application.isPlaying && !ignoreReviewWriting)
        {
            List<CharacterOutfitData.OutfitReviewTimestamp> outfitReviewTimestamps;
            
            switch (outfitType)
            {
                case OutfitType.CLOTH:
                    outfitReviewTimestamps = characterOutfitData.clothReviewTimestamps;
                    break;
                case OutfitType.HAIR:
                    outfitReviewTimestamps = characterOutfitData.hairReviewTimestamps;
                    break;
                default:
                    // Only CLOTH and HAIR have logs, and SetDressedOutfit would already have
                    // thrown for any other value.
                    throw new ArgumentOutOfRangeException(nameof(outfitType), outfitType, null);
            }

            outfitReviewTimestamps.Add(new CharacterOutfitData.OutfitReviewTimestamp(outfit, color, reviewModeData.lastReviewFrameNumber));
        }
    }

    /// <summary>
    /// Clones the prefab's DirectionalCorrectiveBlendshapes onto a new object under the outfits
    /// root. Each group's mesh is re-pointed through rendererMap and its bones through nameToBone.
    /// Every referenced mesh and bone name must be present in those tables, because the dictionary
    /// indexers throw on a missing key. RebuildCache runs after Groups is assigned, and TakeOff
    /// destroys the object through correctiveBlendshapesRoot.
    /// </summary>
    private static void SetupCorrectiveBlendshapes(Outfit outfit, DressedOutfit dressedOutfit, Dictionary<string, Transform> nameToBone, Dictionary<Renderer, Renderer> rendererMap, Transform outfitsRoot)
    {
        var sourceCorrectiveBlendshapes = outfit.GetComponent<DirectionalCorrectiveBlendshapes>();
        if (sourceCorrectiveBlendshapes == null)
        {
            return;
        }
        var correctiveBlendshapesObject = new GameObject("CorrectiveBlendshapes_" + outfit.name);
        correctiveBlendshapesObject.transform.SetParent(outfitsRoot);
        var correctiveBlendshapes = correctiveBlendshapesObject.AddComponent<DirectionalCorrectiveBlendshapes>();
        
        var groups = new DirectionalCorrectiveBlendshapes.BoneGroup[sourceCorrectiveBlendshapes.Groups.Length];
        for (int i = 0; i < sourceCorrectiveBlendshapes.Groups.Length; i++)
        {
            var sourceGroup = sourceCorrectiveBlendshapes.Groups[i];
            var group = new DirectionalCorrectiveBlendshapes.BoneGroup
            {
                targetMesh = rendererMap[sourceGroup.targetMesh] as SkinnedMeshRenderer,
                bone = nameToBone[sourceGroup.bone.name],
                tipBone = nameToBone[sourceGroup.tipBone.name],
                solveData = sourceGroup.solveData,
            };
            groups[i] = group;
        }
        correctiveBlendshapes.Groups = groups;
        correctiveBlendshapes.RebuildCache();
        dressedOutfit.correctiveBlendshapesRoot = correctiveBlendshapesObject;
    }

    /// <summary>
    /// Clones the source director as a new scene object; PutOn rebinds its tracks and TakeOff
    /// destroys the clone.
    /// </summary>
    public static PlayableDirector CreateTimeline(PlayableDirector sourceTimeline)
    {
        return Object.Instantiate(sourceTimeline);
    }

    /// <summary>
    /// Only cloth that carries RBF data replaces the character's RBF set; TakeOff restores the
    /// default.
    /// </summary>
    private static void SetupRBF(CharacterData characterData, Outfit outfit, OutfitType outfitType)
    {
        if (outfitType == OutfitType.CLOTH && outfit.rbfData != null)
        {
            AICharacterController.SetRBFData(characterData, outfit.rbfData);
        }
    }

    /// <summary>
    /// Reads the outfit's feet rest pose into the character's reused restPose object through the
    /// bone mapping, then applies it as a rest offset. TakeOff resets the offset for cloth.
    /// </summary>
    private static void SetupRestOffset(CharacterData characterData, Outfit outfit, OutfitType outfitType)
    {
        if (outfitType != OutfitType.CLOTH)
        {
            return;
        }

        var animationData = characterData.animationData;
        var restPose = characterData.characterOutfitData.feetRestPose;
        OutfitFeetRestPose.Read(outfit, animationData.bonesMapping, restPose);
        RestOffsetController.Apply(animationData, restPose);
    }

    /// <summary>
    /// Prefers the reference cached on CharacterData and falls back to a component lookup on the
    /// same object; the result may be null.
    /// </summary>
    private static CorrectiveBonesController GetCorrectiveBonesController(CharacterData characterData)
    {
        if (characterData.correctiveBonesController != null)
        {
            return characterData.correctiveBonesController;
        }

        return characterData.GetComponent<CorrectiveBonesController>();
    }

    /// <summary>
    /// Replaces the controller's solvers with copies of the outfit's solvers, bound to this
    /// character's bones by name. An outfit without solvers leaves the controller untouched. Init
    /// runs only in play mode; in edit mode the solvers are assigned but not initialized.
    /// </summary>
    private static void SetupCorrectiveBones(CharacterData characterData, Outfit outfit, OutfitType outfitType, Dictionary<string, Transform> nameToBone)
    {
        if (outfitType != OutfitType.CLOTH)
        {
            return;
        }

        var solvers = outfit.correctiveBonesSolvers;
        if (solvers == null || solvers.Length == 0)
        {
            return;
        }

        var controller = GetCorrectiveBonesController(characterData);
        if (controller == null)
        {
            Debug.LogError(
                $"Outfit '{outfit.name}' has corrective bones solvers but '{characterData.name}' has no CorrectiveBonesController.");
            return;
        }

        // Existing solvers are disposed before they are replaced.
        controller.DisposeAll();
        controller.solvers = CorrectiveBonesOutfitUtil.CloneForCharacter(solvers, nameToBone);
        if (Application.isPlaying)
        {
            controller.Init(characterData.animationData.bonesMapping);
        }
    }

    /// <summary>
    /// Disposes the cloth's solvers and leaves an empty array rather than null.
    /// </summary>
    private static void ClearCorrectiveBones(CharacterData characterData, OutfitType outfitType)
    {
        if (outfitType != OutfitType.CLOTH)
        {
            return;
        }

        var controller = GetCorrectiveBonesController(characterData);
        if (controller == null)
        {
            return;
        }

        controller.DisposeAll();
        controller.solvers = Array.Empty<CorrectiveBonesSolver>();
    }

    /// <summary>
    /// Instantiates the outfit's VFX under the outfits root and points any particle shape that
    /// emits from a skinned mesh at the instanced copy of that mesh. That mesh must be one of the
    /// outfit's renderers, or the rendererMap indexer throws. Constraints under the VFX are then
    /// remapped by name.
    /// </summary>
    private static void SetupVFX(Outfit outfit, DressedOutfit dressedOutfit, Transform outfitsRoot, Dictionary<Renderer, Renderer> rendererMap, Dictionary<string, Transform> nameToBone)
    {
        if (outfit.vfxRoot != null)
        {
            var vfxRoot = Object.Instantiate(outfit.vfxRoot, outfitsRoot);
            dressedOutfit.vfxRoot = vfxRoot;
            var particleSystems = vfxRoot.GetComponentsInChildren<ParticleSystem>();
            foreach (var particleSystem in particleSystems)
            {
                // shape is a struct module whose setters write through to the particle system, so
                // assigning on this local copy takes effect.
                var shape = particleSystem.shape;
                if (shape.enabled && shape.skinnedMeshRenderer != null)
                {
                    shape.skinnedMeshRenderer =
                        (SkinnedMeshRenderer)rendererMap[shape.skinnedMeshRenderer];
                }
            }

            RemapConstraintSources(vfxRoot, nameToBone);
        }
    }

    /// <summary>
    /// Scratch lists reused by RemapConstraintSources to avoid allocating on each call. They are
    /// cleared before and after each use, so they hold nothing between calls.
    /// </summary>
    private static readonly List<ConstraintSource> constraintSources = new List<ConstraintSource>();
    private static readonly List<IConstraint> constraints = new List<IConstraint>();
    private static readonly List<SmoothFollow> smoothFollows = new List<SmoothFollow>();

    /// <summary>
    /// For every IConstraint and SmoothFollow found under root, a target whose name appears in
    /// nameToBone is replaced by the mapped transform. Names that are not found keep their original
    /// target.
    /// </summary>
    private static void RemapConstraintSources(Transform root, Dictionary<string, Transform> nameToBone)
    {
        constraints.Clear();
        root.GetComponentsInChildren(constraints);

        foreach (var constraint in constraints)
        {
            constraintSources.Clear();
            constraint.GetSources(constraintSources);
            for (int i = 0; i < constraintSources.Count; i++)
            {
                var source = constraintSources[i];
                if (source.sourceTransform != null &&
                    nameToBone.TryGetValue(source.sourceTransform.name, out var newSourceTransform))
                {
                    // ConstraintSource is a struct, so the edited copy is written back into the
                    // list, and the whole list is then passed to SetSources.
                    source.sourceTransform = newSourceTransform;
                }

                constraintSources[i] = source;
            }

            constraint.SetSources(constraintSources);
        }

        constraintSources.Clear();
        constraints.Clear();

        smoothFollows.Clear();
        root.GetComponentsInChildren(smoothFollows);
        foreach (var smoothFollow in smoothFollows)
        {
            if (smoothFollow.boundsTarget != null &&
                nameToBone.TryGetValue(smoothFollow.boundsTarget.name, out var newBoundsTarget))
            {
                smoothFollow.boundsTarget = newBoundsTarget;
            }
        }

        smoothFollows.Clear();
    }

    /// <summary>
    /// Entry i of the outfit's overrideBodyMaterials replaces materials on bodyParts[i] of the
    /// CharacterBodyData on the same object. Null or empty entries and null material slots are
    /// skipped. Only slots present on both sides are touched; for example, 3 mesh slots and 2
    /// overrides change slots 0 and 1. The flag becomes true only when some slot actually changed,
    /// which tells RestoreBodyMaterials whether to run.
    /// </summary>
    private static void ApplyOverrideBodyMaterials(CharacterOutfitData characterOutfitData, Outfit outfit,
        DressedOutfit dressedOutfit)
    {
        var characterBodyData = characterOutfitData.GetComponent<CharacterBodyData>();
        if (characterBodyData == null)
        {
            return;
        }

        dressedOutfit.overrideBodyMaterials = false;
        for (var i = 0; i < outfit.overrideBodyMaterials.Count; i++)
        {
            var overrideBodyPart = outfit.overrideBodyMaterials[i];
            if (overrideBodyPart == null || overrideBodyPart.materials == null || overrideBodyPart.materials.Count <= 0)
            {
                continue;
            }

            var mesh = characterBodyData.bodyParts[i].mesh;
            // The materials array is edited and then assigned back as a whole below.
            var materials = mesh.sharedMaterials;
            for (var j = 0; j < materials.Length && j < overrideBodyPart.materials.Count; j++)
            {
                if (overrideBodyPart.materials[j] == null)
                {
                    continue;
                }

                materials[j] = overrideBodyPart.materials[j];
                dressedOutfit.overrideBodyMaterials = true;
            }

            mesh.sharedMaterials = materials;
        }
    }

    /// <summary>
    /// Builds a separate OutfitColorController under the outfits root that drives the instanced
    /// renderers instead of the prefab's. Prefab renderers missing from rendererMap are dropped.
    /// targetColor is set before Init, and the copy is stored on DressedOutfit so UpdateData and
    /// ChangeHairColor can retint it and TakeOff can destroy it. Outfits without a controller, or
    /// with no renderers, get none.
    /// </summary>
    private static void SetupColor(DressedOutfit dressedOutfit, Dictionary<Renderer, Renderer> rendererMap, Color color, Transform outfitsRoot)
    {
        var outfitColorController = dressedOutfit.outfit.GetComponent<OutfitColorController>();
        if (outfitColorController == null || outfitColorController.renderers == null ||
            outfitColorController.renderers.Count <= 0)
        {
            return;
        }

        var outfitColorControllerObject = new GameObject("OutfitColor");
        outfitColorControllerObject.transform.SetParent(outfitsRoot);
        var copyOutfitColorController = outfitColorControllerObject.AddComponent<OutfitColorController>();
        foreach (var sourceRenderer in outfitColorController.renderers)
        {
            if (rendererMap.TryGetValue(sourceRenderer, out var newRenderer))
            {
                copyOutfitColorController.renderers.Add(newRenderer);
            }
        }

        copyOutfitColorController.targetColor = color;
        copyOutfitColorController.Init();

        dressedOutfit.outfitColorController = copyOutfitColorController;
    }

    /// <summary>
    /// Instantiates the outfit's MagicaCloth hierarchy under the outfits root and retargets each
    /// cloth before it is built. Mesh cloths swap their source renderers for the instanced copies,
    /// colliders are remapped, and ReplaceTransform re-points transforms using nameToBone. Auto
    /// build is disabled, and BuildAndRun is called only after every cloth in the instance has been
    /// prepared.
    /// </summary>
    private static void SetupMagica(Transform root, Transform magicaClothRoot, Dictionary<Renderer, Renderer> rendererMap, Dictionary<string, Transform> nameToBone, DressedOutfit dressedOutfit)
    {
        if (magicaClothRoot != null)
        {
            var magicaRoot = Object.Instantiate(magicaClothRoot, root);
            var magicaClothes = magicaRoot.GetComponentsInChildren<MagicaCloth>();
            foreach (var magicaCloth in magicaClothes)
            {
                if (magicaCloth.SerializeData.clothType == ClothProcess.ClothType.MeshCloth)
                {
                    var renderers = magicaCloth.SerializeData.sourceRenderers;
                    for (int i = 0; i < renderers.Count; i++)
                    {
                        renderers[i] = rendererMap[renderers[i]];
                    }
                }

                RemapColliders(magicaCloth.SerializeData.colliderCollisionConstraint.colliderList, magicaRoot, nameToBone);

                magicaCloth.Initialize();
                magicaCloth.DisableAutoBuild();
                magicaCloth.ReplaceTransform(nameToBone);
            }

            foreach (var magicaCloth in magicaClothes)
            {
                magicaCloth.BuildAndRun();
            }

            dressedOutfit.magicaRoot = magicaRoot;
        }
    }

    /// <summary>
    /// Colliders inside the cloned Magica hierarchy were cloned along with it and are kept. Any
    /// other collider is replaced by the ColliderComponent on the character transform of the same
    /// name; a name missing from nameToBone throws.
    /// </summary>
    private static void RemapColliders(List<ColliderComponent> colliders, Transform magicaRoot, Dictionary<string, Transform> nameToBone)
    {
        for (var i = 0; i < colliders.Count; i++)
        {
            var collider = colliders[i];
            if (!collider.transform.IsChildOf(magicaRoot))
            {
                colliders[i] = nameToBone[collider.name].GetComponent<ColliderComponent>();
            }
        }
    }

    /// <summary>
    /// Writes the CLOTH or HAIR slot; passing null is how TakeOff empties a slot, and any other
    /// type throws.
    /// </summary>
    private static void SetDressedOutfit(DressedOutfit dressedOutfit, OutfitType outfitType, CharacterOutfitData data)
    {
        switch (outfitType)
        {
            case OutfitType.CLOTH:
                data.dressedOutfit = dressedOutfit;
                break;
            case OutfitType.HAIR:
                data.dressedHair = dressedOutfit;
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(outfitType), outfitType, null);
        }
    }

    /// <summary>
    /// Undoes PutOn for one slot, and returns early when the slot is empty or its outfit is null.
    /// It destroys the instanced cloth, VFX, color controller, corrective blendshapes, renderers,
    /// unshared added bones and timelines. It then clears cloth solvers, restores body materials,
    /// runs custom TakeOff logic, resets RBF and rest offset for cloth, and empties the slot.
    /// DestroyImmediate removes objects at once, which also works outside play mode.
    /// </summary>
    public static void TakeOff(CharacterData characterData, OutfitType outfitType)
    {
        var characterOutfitData = characterData.characterOutfitData;
        var dressedOutfit = characterOutfitData.GetDressedOutfit(outfitType);
        if (dressedOutfit == null || dressedOutfit.outfit == null)
        {
            return;
        }

        if (dressedOutfit.magicaRoot != null)
        {
            Object.DestroyImmediate(dressedOutfit.magicaRoot.gameObject);
        }

        if (dressedOutfit.vfxRoot != null)
        {
            Object.DestroyImmediate(dressedOutfit.vfxRoot.gameObject);
        }

        if (dressedOutfit.outfitColorController != null)
        {
            Object.DestroyImmediate(dressedOutfit.outfitColorController.gameObject);
        }

        if (dressedOutfit.correctiveBlendshapesRoot != null)
        {
            Object.DestroyImmediate(dressedOutfit.correctiveBlendshapesRoot);
        }

        // Clears cloth solvers even if this outfit had none; does nothing for HAIR.
        ClearCorrectiveBones(characterData, outfitType);

        if (dressedOutfit.meshRenderers != null)
        {
            foreach (var oldRenderer in dressedOutfit.meshRenderers)
            {
                var animeRenderController = characterOutfitData.animeRenderController;
                if (animeRenderController != null)
                {
                    // The renderer is removed from the anime render controller even if it was
                    // already destroyed elsewhere.
                    animeRenderController.allRenderers.Remove(oldRenderer);
                }

                if (oldRenderer != null)
                {
                    Object.DestroyImmediate(oldRenderer.gameObject);
                }
            }
        }

        if (dressedOutfit.addedBones != null)
        {
            foreach (var addedBone in dressedOutfit.addedBones)
            {
                var additiveBone = addedBone.GetComponent<AdditiveBone>();
                if (additiveBone != null)
                {
                    // Shared with the other outfit: keep it while a live renderer still uses it
                    additiveBone.owners.RemoveAll(owner => owner == null);
                    if (additiveBone.owners.Count > 0)
                    {
                        continue;
                    }
                }

                Object.DestroyImmediate(addedBone.gameObject);
            }
            // Clearing the list means a second TakeOff on the same DressedOutfit finds no bones to
            // destroy.
            dressedOutfit.addedBones.Clear();
        }        

        if (dressedOutfit.timelines != null)
        {
            foreach (var timeline in dressedOutfit.timelines)
            {
                Object.DestroyImmediate(timeline);
            }
            dressedOutfit.timelines.Clear();
        }
        
        RestoreBodyMaterials(characterOutfitData, dressedOutfit);

        // Custom logic is read from the outfit prefab, matching the components that PutOn called.
        var customLogicScripts = dressedOutfit.outfit.GetComponents<IOutfitCustomLogic>();
        foreach (var customLogic in customLogicScripts)
        {
            customLogic.TakeOff(characterOutfitData, dressedOutfit.outfit, dressedOutfit);
        }
        
        // Restores the character's default RBF data only when this cloth had replaced it.
        if(outfitType == OutfitType.CLOTH && dressedOutfit.outfit.rbfData != null)
        {
            AICharacterController.SetRBFData(characterData, characterData.animationData.defaultRBFData);
        }

        if (outfitType == OutfitType.CLOTH)
        {
            RestOffsetController.Reset(characterData.animationData);
        }

        SetDressedOutfit(null, outfitType, characterOutfitData);

        // Re-enables hair that this cloth had hidden. It reads the flag from the removed
        // DressedOutfit, because the slot is already empty.
        if (outfitType == OutfitType.CLOTH 
            && characterOutfitData.dressedHair != null 
            && dressedOutfit.hideHairRequired)
        {
            foreach(var mesh in characterOutfitData.dressedHair.meshRenderers)     
            {
                mesh.enabled = true;
            }
        }
    }

    /// <summary>
    /// Writes each body part's stored materials back into its mesh slots, index by index. It runs
    /// only if ApplyOverrideBodyMaterials actually changed something, and then restores every part,
    /// not only the overridden ones.
    /// </summary>
    private static void RestoreBodyMaterials(CharacterOutfitData characterOutfitData, DressedOutfit dressedOutfit)
    {
        if (!dressedOutfit.overrideBodyMaterials)
        {
            return;
        }

        var characterBodyData = characterOutfitData.GetComponent<CharacterBodyData>();
        if (characterBodyData == null)
        {
            return;
        }

        for (var i = 0; i < characterBodyData.bodyParts.Count; i++)
        {
            var bodyPart = characterBodyData.bodyParts[i];
            var materials = bodyPart.mesh.sharedMaterials;
            for (var j = 0; j < bodyPart.materials.Count; j++)
            {
                materials[j] = bodyPart.materials[j];
            }

            bodyPart.mesh.sharedMaterials = materials;
        }
    }
    
    /// <summary>
    /// Retints the worn hair and stores the color on CharacterOutfitData, which Init reads back. In
    /// live play mode the change is logged at the current review frame; during review or in edit
    /// mode it is applied but not logged. Without hair or a hair color controller, it logs a
    /// message and does nothing.
    /// </summary>
    public static void ChangeHairColor(CharacterData characterData, Color color)
    {
        var outfitController = characterData.characterOutfitData?.dressedHair;

        if (outfitController?.outfitColorController == null)
        {
            Debug.Log("Character doesn't have an outfit or hair controller");
            return;
        }

        var reviewModeData = characterData.reviewModeData;
        outfitController.outfitColorController.targetColor = color;
        characterData.characterOutfitData.hairColor = color;

        if (reviewModeData.reviewAnimationMode || !Application.isPlaying)
        {
            return;
        }

        characterData.characterOutfitData.hairReviewTimestamps.Add(
            new CharacterOutfitData.OutfitReviewTimestamp(outfitController.outfit, color,
                reviewModeData.lastReviewFrameNumber));
    }
}
