/*
 * Drives per-character shader parameters for a rigged model. Each LateUpdate derives face
 * directions, a bound center, a perspective-removal center and color tints from the serialized
 * settings and bone transforms. It then writes them to each non-null renderer in allRenderers and
 * attachmentRendererList. In a playing scene the values go into per-renderer material instances;
 * otherwise they go into MaterialPropertyBlocks. The nested PropertySet keeps a dirty flag per
 * property: UpdateRequireMaterialSetFlags marks them (all at once when a forced update is
 * pending), the write pass sends the dirty ones, and Cache stores this frame's values for the next
 * comparison. Missing head and hip/spine bones and an empty renderer list are filled in by
 * searching the child hierarchy.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Plugins.AnimeShader.Runtime.SmoothNormals;
using UnityEngine;
using UnityEngine.Pool;

namespace Plugins.AnimeShader.Runtime
{
    // A script that manage per anime-character rendering parameters, and also render all registered anime renderers
    [DisallowMultipleComponent]
    [ExecuteAlways]
    public class AnimePerCharacterRenderController : MonoBehaviour
    {
        # region Property

        /// <summary>
        /// Property IDs are resolved once through Shader.PropertyToID, so the per-frame setters
        /// pass ints instead of looking names up on every call.
        /// </summary>
        private static class ShaderIDs
        {
            public static readonly int _PerCharZOffset = Shader.PropertyToID("_PerCharZOffset");
            
            // this flag is also used to indicate if we override certain values,
            // for example, _FixFaceNormalAmount will change to 0.0f if
            // head transform info is not setup and this flag is on
            public static readonly int _ControlledByCharacterRenderController = Shader.PropertyToID("_ControlledByCharacterRenderController");
            
            public static readonly int _CharacterID = Shader.PropertyToID("_CharacterID");
            
            public static readonly int _PerCharEffectRimColor = Shader.PropertyToID("_PerCharEffectRimColor");
            public static readonly int _PerCharEffectRimSharpnessPower = Shader.PropertyToID("_PerCharEffectRimSharpnessPower");

            /// <summary>
            /// _FixFaceNormalAmount is forced to 0 on every write pass while no head bone is
            /// assigned, whatever its dirty flag says.
            /// </summary>
            public static readonly int _FixFaceNormalAmount = Shader.PropertyToID("_FixFaceNormalAmount");
            public static readonly int _FixFaceNormalUseFlattenOrProxySphereMethod = Shader.PropertyToID("_FixFaceNormalUseFlattenOrProxySphereMethod");

            public static readonly int _CharacterBoundRadius = Shader.PropertyToID("_CharacterBoundRadius");
            
            public static readonly int _PerspectiveRemovalAmount = Shader.PropertyToID("_PerspectiveRemovalAmount");
            public static readonly int _PerspectiveRemovalRadius = Shader.PropertyToID("_PerspectiveRemovalRadius");
            public static readonly int _PerspectiveRemovalStartHeight = Shader.PropertyToID("_PerspectiveRemovalStartHeight");
            public static readonly int _PerspectiveRemovalEndHeight = Shader.PropertyToID("_PerspectiveRemovalEndHeight");

            /// <summary>
            /// Base tint, outline tint and rim color are sent already multiplied: a color times its
            /// intensity, or the product of the two outline colors.
            /// </summary>
            public static readonly int _PerCharacterBaseColorTint = Shader.PropertyToID("_PerCharacterBaseColorTint");
            
            public static readonly int _PerCharacterOutlineWidthMultiply = Shader.PropertyToID("_PerCharacterOutlineWidthMultiply");
            public static readonly int _PerCharacterOutlineColorTint = Shader.PropertyToID("_PerCharacterOutlineColorTint");
        }

        // a struct to cache properties by type T per render controller instance
        private struct CachedProperty<T> where T : struct, IEquatable<T>
        {
            /// <summary>
            /// Value stored by PropertySet.Cache at the end of the previous LateUpdate; the next
            /// MarkDirtyIfChanged compares against it.
            /// </summary>
            public T value;
            /// <summary>
            /// While false, MarkDirtyIfChanged reports the slot as dirty no matter what value is
            /// passed in.
            /// </summary>
            public bool isValid;
            /// <summary>
            /// Read by UpdateMaterial and UpdateMaterialPropertyBlock to decide whether this
            /// property is sent this frame.
            /// </summary>
            public bool isDirty;

            /// <summary>
            /// With isValid true and value 1.0, passing 1.0 clears the flag and passing 2.0 sets
            /// it; with isValid false the flag is set either way. It overwrites isDirty, so an
            /// earlier MarkDirty on the same slot is lost.
            /// </summary>
            public void MarkDirtyIfChanged(T newValue)
            {
                isDirty = !isValid || !value.Equals(newValue);
            }
        }

        // properties that are expected to be static across all materials,
        // unless controller instance has changed / material has added / these properties has changed
        private struct PropertySet
        {
            private CachedProperty<int> characterID;
            private CachedProperty<bool> controlledByPerCharacterRenderController;
            
            private CachedProperty<Color> perCharEffectRimColor;
            private CachedProperty<float> perCharEffectRimSharpnessPower;
        
            private CachedProperty<Vector3> finalFaceForwardDirectionWS;
            private CachedProperty<Vector3> finalFaceUpDirectionWS;
            private CachedProperty<float> faceNormalFixAmount;
            private CachedProperty<float> fixFaceNormalUseFlattenOrProxySphereMethod;
        
            private CachedProperty<Vector3> characterBoundCenter;
            private CachedProperty<float> characterBoundRadius;
        
            private CachedProperty<float> perspectiveRemovalAmount;
            private CachedProperty<float> perspectiveRemovalRadius;
            private CachedProperty<float> perspectiveRemovalStartHeight;
            private CachedProperty<float> perspectiveRemovalEndHeight;
            private CachedProperty<Vector3> perspectiveRemovalCenter;
            
            private CachedProperty<Color> perCharBaseColorTint;
            
            private CachedProperty<float> perCharacterOutlineWidthMultiply;
            private CachedProperty<Color> perCharOutlineColorTint;
            
            private CachedProperty<float> perCharacterZOffset;
        
            /// <summary>
            /// Used when a forced update is pending, so every tracked property is rewritten without
            /// comparing.
            /// </summary>
            public void MarkDirty()
            {
                characterID.isDirty = true;
                controlledByPerCharacterRenderController.isDirty = true;
        
                perCharEffectRimColor.isDirty = true;
                perCharEffectRimSharpnessPower.isDirty = true;
        
                finalFaceForwardDirectionWS.isDirty = true;
                finalFaceUpDirectionWS.isDirty = true;
                faceNormalFixAmount.isDirty = true;
                fixFaceNormalUseFlattenOrProxySphereMethod.isDirty = true;
        
                characterBoundCenter.isDirty = true;
                characterBoundRadius.isDirty = true;

                perspectiveRemovalAmount.isDirty = true;
                perspectiveRemovalRadius.isDirty = true;
                perspectiveRemovalStartHeight.isDirty = true;
                perspectiveRemovalEndHeight.isDirty = true;
                perspectiveRemovalCenter.isDirty = true;
                
                perCharBaseColorTint.isDirty = true;
                perCharacterOutlineWidthMultiply.isDirty = true;
                perCharOutlineColorTint.isDirty = true;
                
                perCharacterZOffset.isDirty = true;
            }
        
            /// <summary>
            /// Compares the values computed this frame by CacheCurrentFrameCalculations with those
            /// stored by the last Cache. It must run after that calculation and before the write
            /// pass, which reads the flags it sets.
            /// </summary>
            public void MarkDirtyIfChanged(AnimePerCharacterRenderController c)
            {
                // force set first time to true, but if its cached, then compare them
                controlledByPerCharacterRenderController.MarkDirtyIfChanged(!controlledByPerCharacterRenderController.isValid);
                characterID.MarkDirtyIfChanged(c.CharacterID);
        
                perCharEffectRimColor.MarkDirtyIfChanged(c.perCharEffectRimColorAsVector);
                // Sharpness is read straight from the serialized field; nothing derives or clamps
                // it here.
                perCharEffectRimSharpnessPower.MarkDirtyIfChanged(c.rimLightColor.sharpness);
        
                // Without a head bone no face direction is computed this frame, so both direction
                // flags are simply cleared rather than compared.
                if (c.doesHeadBoneTransformExist)
                {
                    finalFaceForwardDirectionWS.MarkDirtyIfChanged(c.FinalFaceDirectionWSForward);
                    finalFaceUpDirectionWS.MarkDirtyIfChanged(c.FinalFaceDirectionWSUp);
                }
                else
                {
                    finalFaceForwardDirectionWS.isDirty = false;
                    finalFaceUpDirectionWS.isDirty = false;
                }
                
                // GetFaceNormalFixAmount returns 0 without a head bone, so losing or gaining the
                // head bone shows up here as a change.
                faceNormalFixAmount.MarkDirtyIfChanged(c.GetFaceNormalFixAmount());
                fixFaceNormalUseFlattenOrProxySphereMethod.MarkDirtyIfChanged(c.fixFaceNormalUseFlattenOrProxySphereMethod);
        
                characterBoundCenter.MarkDirtyIfChanged(c.CharacterBoundCenter);
                characterBoundRadius.MarkDirtyIfChanged(c.GetCharacterBoundRadius());
                
                perspectiveRemovalAmount.MarkDirtyIfChanged(c.GetPerspectiveRemovalAmount());
                perspectiveRemovalRadius.MarkDirtyIfChanged(c.GetPerspectiveRemovalRadius());
                perspectiveRemovalStartHeight.MarkDirtyIfChanged(c.GetPerspectiveRemovalStartHeight());
                perspectiveRemovalEndHeight.MarkDirtyIfChanged(c.GetPerspectiveRemovalEndHeight());
                perspectiveRemovalCenter.MarkDirtyIfChanged(c.PerspectiveRemovalCenter);

                perCharBaseColorTint.MarkDirtyIfChanged(c.GetPerCharBaseColorTint());
                perCharacterOutlineWidthMultiply.MarkDirtyIfChanged(c.perCharacterOutlineWidthMultiply);
                perCharOutlineColorTint.MarkDirtyIfChanged(c.GetPerCharOutlineColorTint());
                
                perCharacterZOffset.MarkDirtyIfChanged(c.perCharacterZOffset);
            }
        
            /// <summary>
            /// Runs after the write pass in LateUpdate, so the next frame compares against what was
            /// just sent. It only stores values; isValid and isDirty are left as they are.
            /// </summary>
            public void Cache(AnimePerCharacterRenderController c)
            {
                controlledByPerCharacterRenderController.value = true;
                
                characterID.value = c.CharacterID;
        
                perCharEffectRimColor.value = c.GetPerCharEffectRimColor();
                perCharEffectRimSharpnessPower.value = c.rimLightColor.sharpness;
        
                // Without a head bone the previously cached directions are kept unchanged.
                if (c.doesHeadBoneTransformExist)
                {
                    finalFaceForwardDirectionWS.value = c.FinalFaceDirectionWSForward;
                    finalFaceUpDirectionWS.value = c.FinalFaceDirectionWSUp;
                }
                faceNormalFixAmount.value = c.GetFaceNormalFixAmount();
                fixFaceNormalUseFlattenOrProxySphereMethod.value = c.fixFaceNormalUseFlattenOrProxySphereMethod;
        
                characterBoundCenter.value = c.CharacterBoundCenter;
                characterBoundRadius.value = c.GetCharacterBoundRadius();
                
                perspectiveRemovalAmount.value = c.GetPerspectiveRemovalAmount();
                perspectiveRemovalRadius.value = c.GetPerspectiveRemovalRadius();
                perspectiveRemovalStartHeight.value = c.GetPerspectiveRemovalStartHeight();
                perspectiveRemovalEndHeight.value = c.GetPerspectiveRemovalEndHeight();
                
                perspectiveRemovalCenter.value = c.PerspectiveRemovalCenter;
                perCharBaseColorTint.value = c.GetPerCharBaseColorTint();
                perCharacterOutlineWidthMultiply.value = c.perCharacterOutlineWidthMultiply;
                perCharOutlineColorTint.value = c.GetPerCharOutlineColorTint();
                perCharacterZOffset.value = c.perCharacterZOffset;
            }
        
            /// <summary>
            /// Writes each dirty property into one material instance, reading the live values from
            /// controller c rather than the cached copies; both come from the same frame because
            /// Cache runs later.
            /// </summary>
            public void UpdateMaterial(Material input, AnimePerCharacterRenderController c) {
                if (controlledByPerCharacterRenderController.isDirty)
                {
                    // Only ever sets the flag to 1; nothing here sets it back to 0.
                    input.SetFloat(ShaderIDs._ControlledByCharacterRenderController, 1.0f);
                }

                if (characterID.isDirty)
                {
                    input.SetInteger(ShaderIDs._CharacterID, c.CharacterID);
                }
                
                if (perCharEffectRimColor.isDirty)
                {
                    // SetVector passes components through unchanged, so .linear performs the
                    // gamma-to-linear conversion of the rim color here.
                    input.SetVector(ShaderIDs._PerCharEffectRimColor, c.perCharEffectRimColorAsVector.linear);
                }

                if (perCharEffectRimSharpnessPower.isDirty)
                {
                    input.SetFloat(ShaderIDs._PerCharEffectRimSharpnessPower, c.rimLightColor.sharpness);
                }
        
                // With a head bone the two face-fix properties follow their dirty flags; without
                // one, the amount is written as 0 on every call.
                if (c.doesHeadBoneTransformExist)
                {
                    if (faceNormalFixAmount.isDirty)
                    {
                        input.SetFloat(ShaderIDs._FixFaceNormalAmount, c.faceNormalFixAmount);
                    }
                    if (fixFaceNormalUseFlattenOrProxySphereMethod.isDirty)
                    {
                        input.SetFloat(ShaderIDs._FixFaceNormalUseFlattenOrProxySphereMethod, c.fixFaceNormalUseFlattenOrProxySphereMethod);
                    }
                }
                else
                {
                    input.SetFloat(ShaderIDs._FixFaceNormalAmount, 0.0f);
                }
                
                if (characterBoundRadius.isDirty)
                {
                    input.SetFloat(ShaderIDs._CharacterBoundRadius, c.GetCharacterBoundRadius());
                }
                
                if (perspectiveRemovalAmount.isDirty)
                {
                    // aka self perspective removal
                    input.SetFloat(ShaderIDs._PerspectiveRemovalAmount, c.GetPerspectiveRemovalAmount());
                }
                if (perspectiveRemovalRadius.isDirty)
                {
                    input.SetFloat(ShaderIDs._PerspectiveRemovalRadius, c.GetPerspectiveRemovalRadius());
                }
                if (perspectiveRemovalStartHeight.isDirty)
                {
                    input.SetFloat(ShaderIDs._PerspectiveRemovalStartHeight, c.GetPerspectiveRemovalStartHeight());
                }
                if (perspectiveRemovalEndHeight.isDirty)
                {
                    input.SetFloat(ShaderIDs._PerspectiveRemovalEndHeight, c.GetPerspectiveRemovalEndHeight());
                }

                if (perCharBaseColorTint.isDirty)
                {
                    input.SetVector(ShaderIDs._PerCharacterBaseColorTint, c.perCharBaseColorTintAsVector);
                }
                
                if (perCharacterOutlineWidthMultiply.isDirty)
                {
                    input.SetFloat(ShaderIDs._PerCharacterOutlineWidthMultiply, c.perCharacterOutlineWidthMultiply);
                }
                if (perCharOutlineColorTint.isDirty)
                {
                    input.SetVector(ShaderIDs._PerCharacterOutlineColorTint, c.perCharOutlineColorTintAsVector);
                }
                
                if (perCharacterZOffset.isDirty)
                {
                    input.SetFloat(ShaderIDs._PerCharZOffset, c.perCharacterZOffset);
                }
            }
        
            /// <summary>
            /// Counterpart of UpdateMaterial for the edit-mode path, writing the same dirty
            /// properties into the shared scratch property block; colors go through SetColor
            /// instead of SetVector.
            /// </summary>
            public void UpdateMaterialPropertyBlock(MaterialPropertyBlock input, AnimePerCharacterRenderController c) {
                if (controlledByPerCharacterRenderController.isDirty)
                {
                    input.SetFloat(ShaderIDs._ControlledByCharacterRenderController, 1.0f);
                }
                
                if (characterID.isDirty)
                {
                    input.SetInteger(ShaderIDs._CharacterID, c.CharacterID);
                }

                if (perCharEffectRimColor.isDirty)
                {
                    input.SetColor(ShaderIDs._PerCharEffectRimColor, c.perCharEffectRimColorAsVector);
                }

                if (perCharEffectRimSharpnessPower.isDirty)
                {
                    input.SetFloat(ShaderIDs._PerCharEffectRimSharpnessPower, c.rimLightColor.sharpness);
                }
        
                if (c.doesHeadBoneTransformExist)
                {
                    if (faceNormalFixAmount.isDirty)
                    {
                        input.SetFloat(ShaderIDs._FixFaceNormalAmount, c.faceNormalFixAmount);
                    }
                    if (fixFaceNormalUseFlattenOrProxySphereMethod.isDirty)
                    {
                        input.SetFloat(ShaderIDs._FixFaceNormalUseFlattenOrProxySphereMethod, c.fixFaceNormalUseFlattenOrProxySphereMethod);
                    }
                }
                else
                {
                    input.SetFloat(ShaderIDs._FixFaceNormalAmount, 0.0f);
                }
                
                if (characterBoundRadius.isDirty)
                {
                    input.SetFloat(ShaderIDs._CharacterBoundRadius, c.GetCharacterBoundRadius());
                }
                
                if (perspectiveRemovalAmount.isDirty)
                {
                    // aka self perspective removal
                    input.SetFloat(ShaderIDs._PerspectiveRemovalAmount, c.GetPerspectiveRemovalAmount());
                }
                if (perspectiveRemovalRadius.isDirty)
                {
                    input.SetFloat(ShaderIDs._PerspectiveRemovalRadius, c.GetPerspectiveRemovalRadius());
                }
                if (perspectiveRemovalStartHeight.isDirty)
                {
                    input.SetFloat(ShaderIDs._PerspectiveRemovalStartHeight, c.GetPerspectiveRemovalStartHeight());
                }
                if (perspectiveRemovalEndHeight.isDirty)
                {
                    input.SetFloat(ShaderIDs._PerspectiveRemovalEndHeight, c.GetPerspectiveRemovalEndHeight());
                }
                
                if (perCharBaseColorTint.isDirty)
                {
                    input.SetColor(ShaderIDs._PerCharacterBaseColorTint, c.perCharBaseColorTintAsVector);
                }
                
                if (perCharacterOutlineWidthMultiply.isDirty)
                {
                    input.SetFloat(ShaderIDs._PerCharacterOutlineWidthMultiply, c.perCharacterOutlineWidthMultiply);
                }
                if (perCharOutlineColorTint.isDirty)
                {
                    input.SetColor(ShaderIDs._PerCharacterOutlineColorTint, c.perCharOutlineColorTintAsVector);
                }
                
                if (perCharacterZOffset.isDirty)
                {
                    input.SetFloat(ShaderIDs._PerCharZOffset, c.perCharacterZOffset);
                }
            }
        }

        /// <summary>
        /// Mutable struct held in a plain field: its methods change the field in place. Making it
        /// readonly or copying it to a local would silently discard dirty flags and cached values.
        /// </summary>
        private PropertySet properties;

        #endregion
        
        #region Serialized Fields

        /// <summary>
        /// Renderers driven by this controller. RefillAllRenderers rebuilds the list whenever it is
        /// empty or holds a null entry.
        /// </summary>
        [SerializeField] public List<Renderer> allRenderers = new List<Renderer>();
        /// <summary>
        /// Written to each frame like allRenderers, but RefillAllRenderers never adds to or clears
        /// this list.
        /// </summary>
        [SerializeField] internal List<Renderer> attachmentRendererList = new List<Renderer>();

        /// <summary>
        /// Filled by the name search in AutoFillInMissingProperties when empty. Whether it exists
        /// decides if face-normal fixing applies and where the perspective-removal center sits.
        /// </summary>
        [SerializeField] public Transform headBoneTransform;
        
        /// <summary>
        /// AutoFillInFaceForwardDirAndFaceUpDir walks these values with ++ from X to NegZ, so
        /// members must stay contiguous in this order. GetFinalFaceDirectionWS must map every
        /// member or it throws ArgumentException.
        /// </summary>
        internal enum TransformDirection {
            [InspectorName("X+")]
            X,
            [InspectorName("Y+")]
            Y,
            [InspectorName("Z+")]
            Z,
            [InspectorName("X-")]
            NegX,
            [InspectorName("Y-")]
            NegY,
            [InspectorName("Z-")]
            NegZ,
        }

        [Serializable]
        internal class CustomBoundInfo
        {
            /// <summary>
            /// When set and enable is true, its position becomes CharacterBoundCenter. The hip
            /// search fills it even while enable is false.
            /// </summary>
            public Transform center;
            public bool enable = true;
        }

        [SerializeField] internal CustomBoundInfo customBoundInfo = new CustomBoundInfo();

        /// <summary>
        /// Sent unchanged as _CharacterBoundRadius; OnValidate also clamps values typed below 0.
        /// </summary>
        [SerializeField, Min(0)] internal float boundRadius = 1.25f;
        
        /// <summary>
        /// Head bone axes treated as face forward and up. The auto-fill only overwrites them in the
        /// same pass that finds the head bone, so a manually assigned head keeps the chosen axes.
        /// </summary>
        [SerializeField] internal TransformDirection faceForwardDirection = TransformDirection.Z;
        [SerializeField] internal TransformDirection faceUpDirection = TransformDirection.Y;

        /// <summary>
        /// Sent only while a head bone exists; otherwise 0 is sent instead.
        /// </summary>
        [SerializeField, Range(0, 1)] internal float faceNormalFixAmount = 1.0f;
        /// <summary>
        /// Written unchanged to the shader property of the same name, and only while a head bone
        /// exists.
        /// </summary>
        [SerializeField, Range(0, 1), InspectorName("    Method")] internal float fixFaceNormalUseFlattenOrProxySphereMethod = 0.75f;

        [SerializeField] internal float perCharacterZOffset = 0.0f;

        /// <summary>
        /// When true, OnEnable and OnValidate both call
        /// AnimeSmoothNormalUtility.GenerateSmoothedNormals on this object.
        /// </summary>
        [SerializeField] internal bool generateSmoothedNormals;
        
        [Serializable]
        public class PerspectiveRemovalData
        {
            /// <summary>
            /// Strength goes to _PerspectiveRemovalAmount unchanged. Radius is read through
            /// GetPerspectiveRemovalRadius, which raises it to at least 0.01.
            /// </summary>
            [Range(0, 1)]
            public float strength = 0.0f;
            public float startHeight = 0.0f;
            
            public float radius = 1.0f;
            
            public float endHeight = 1.0f;
        }

        [SerializeField] 
        public PerspectiveRemovalData perspectiveRemoval = new PerspectiveRemovalData();
        
        [Serializable]
        internal class PerCharBaseColorData
        {
            /// <summary>
            /// Multiplies every channel of color, alpha included; OnValidate clamps it to 0 or
            /// more.
            /// </summary>
            public float intensity = 1.0f;
            [ColorUsage(false, true)]
            public Color color = Color.white;
        }
        
        [SerializeField] internal PerCharBaseColorData baseColor = new PerCharBaseColorData();
        
        [Serializable]
        public class PerCharRimLightColorData
        {
            /// <summary>
            /// While false the rim color is sent as Color.clear, whatever intensity and color hold.
            /// </summary>
            public bool enable = false;
            [Range(0, 100)] public float intensity = 2.0f;
            [ColorUsage(false, true)]
            public Color color = new Color(1.0f, 1.0f, 1.0f);
            /// <summary>
            /// Sent unchanged as _PerCharEffectRimSharpnessPower, even while enable is false.
            /// </summary>
            [Range(1, 32)] public float sharpness = 4.0f;
        }

        [SerializeField]
        public PerCharRimLightColorData rimLightColor = new PerCharRimLightColorData();

        [Serializable]
        internal class PerCharOutlineColorData
        {
            /// <summary>
            /// The outline tint is the per-channel product of color and colorExtra.
            /// </summary>
            [ColorUsage(false, true)]
            public Color color = Color.white;
            
            [ColorUsage(false, true)]
            public Color colorExtra = new Color(1.0f, 1.0f, 1.0f);
        }
        
        [SerializeField] internal PerCharOutlineColorData outlineColorData = new PerCharOutlineColorData();
        
        /// <summary>
        /// Clamped to 0 or more in OnValidate and sent unchanged as
        /// _PerCharacterOutlineWidthMultiply.
        /// </summary>
        [SerializeField] 
        public float perCharacterOutlineWidthMultiply = 1.0f;
        
        #endregion
        
        #region Public Properties
        // Public accessors
        
        public int CharacterID { get; set; } = -1; 

        /// <summary>
        /// Recomputed only while a head bone exists; otherwise they keep the last computed
        /// directions.
        /// </summary>
        public Vector3 FinalFaceDirectionWSForward { get; private set; }
        public Vector3 FinalFaceDirectionWSUp { get; private set; }
        
        /// <summary>
        /// Recomputed every LateUpdate by GetCharacterBoundCenter.
        /// </summary>
        public Vector3 CharacterBoundCenter { get; private set; }
        
        /// <summary>
        /// Head bone position when one exists, else CharacterBoundCenter; the order in
        /// CacheCurrentFrameCalculations keeps that fallback current.
        /// </summary>
        public Vector3 PerspectiveRemovalCenter { get; private set; }
        
        #endregion

        #region Internal Variables
        
        [NonSerialized] internal int requireUpdateCount = 2;
        
        /// <summary>
        /// Maps a renderer's instance ID to the material instances seen for it last frame.
        /// GetMaterialsInstances uses it to detect switched materials and destroy replaced
        /// instances.
        /// </summary>
        private readonly Dictionary<int, Material[]> matListDictionary = new();
        
        private bool doesHeadBoneTransformExist;
        /// <summary>
        /// While true, UpdateRequireMaterialSetFlags marks every property dirty. LateUpdate
        /// recomputes it at its end from mode changes and pending requests; a material switch sets
        /// it mid-pass.
        /// </summary>
        private bool forceMaterialIgnoreCacheAndUpdate;
        
        /// <summary>
        /// Null before the first LateUpdate, so the first pass never clears property blocks. The
        /// end-of-frame comparison (null != false is true) still forces a full rewrite on the
        /// second frame.
        /// </summary>
        private bool? lastFrameShouldEditMaterial;
        
        /// <summary>
        /// One scratch block shared by all renderers, created lazily and reused so no block is
        /// allocated per renderer per frame.
        /// </summary>
        private MaterialPropertyBlock materialPropertyBlock;
        
        /// <summary>
        /// This frame's derived colors, filled by CacheCurrentFrameCalculations and read by the
        /// PropertySet methods.
        /// </summary>
        private Vector4 perCharBaseColorTintAsVector;
        private Color perCharEffectRimColorAsVector;
        private Vector4 perCharOutlineColorTintAsVector;
        
        /// <summary>
        /// Set when allRenderers is empty or has a null entry, and cleared right after the refill.
        /// </summary>
        private bool refillAllRenderersRequired;
        
        [NonSerialized] internal bool reimportDone;
        
        /// <summary>
        /// One-shot request: at the end of LateUpdate it turns into
        /// forceMaterialIgnoreCacheAndUpdate for the next frame, and is then cleared.
        /// </summary>
        private bool requestForceMaterialUpdate;
        
        #endregion
        
        #region Core

        /// <summary>
        /// Per-frame pass. Each step feeds the next: auto-fill in edit mode, derived values, dirty
        /// flags, registration, renderer refill, write pass, then caching for the next comparison.
        /// </summary>
        [SuppressMessage("ReSharper", "InconsistentNaming")]
        public void LateUpdate()
        {
            // Material instances are used only when the object itself is playing; any other case
            // uses property blocks.
            var shouldEditMaterial = Application.isPlaying && Application.IsPlaying(gameObject);

            // Reads the renderer's current block into the scratch block first, so values set on
            // that block by other code are kept. It then overlays the dirty properties and assigns
            // the block back.
            void GenerateMaterialPropertyBlockAndApplyCachedPropertiesToRenderer(Renderer r) {
                if (!r)
                {
                    return;
                }
        
                if (r.HasPropertyBlock())
                {
                    r.GetPropertyBlock(materialPropertyBlock);
                }
                
                // no need to do diff check,
                // because getter value in single thread will be the same as cached value
                // Note: even if material is global/static, unity will ensure the data for each frame
                // to be immutable, not shared across frame unless the data is the same
                properties.UpdateMaterialPropertyBlock(materialPropertyBlock, this);

                r.SetPropertyBlock(materialPropertyBlock);
            }
            
            void GenerateMaterialInstanceAndApplyCachedPropertiesToRenderer(Renderer r) {
                if (!r)
                {
                    return;
                }
                
                // The pooled list is returned to CollectionPool when this local function exits.
                using var _1 = CollectionPool<List<Material>, Material>.Get(out var materials);
        
                if (lastFrameShouldEditMaterial.HasValue)
                {
                    // After a switch between the block and instance paths, the renderer's property
                    // block is dropped. A block overrides material values, so a stale one would
                    // hide the values written to the instances.
                    if (lastFrameShouldEditMaterial != shouldEditMaterial)
                    {
                        r.SetPropertyBlock(null);
                    }
                }
                
                // Get material instance from renderer regardless
                var materialHasSwitchedAndNeedUpdate = GetMaterialsInstances(r, materials);
                // A material switch reports true. Forcing and re-marking everything dirty gives
                // the new instances the full property set, and the force stays on for the
                // remaining renderers this frame. The request repeats it next frame.
                if (materialHasSwitchedAndNeedUpdate)
                {
                    RequestForceMaterialUpdateOnce();
                    forceMaterialIgnoreCacheAndUpdate = true;
                    UpdateRequireMaterialSetFlags();
                }
                
                foreach (var m in materials)
                {
                    properties.UpdateMaterial(m, this);
                }
            }

            // Edit mode re-runs the bone search every frame, so newly added bones are picked up
            // without re-enabling.
            if (!Application.isPlaying)
            {
                AutoFillInMissingProperties();
            }
            
            // Must precede the dirty-flag update, whose comparisons read the values computed here.
            CacheCurrentFrameCalculations();

            UpdateRequireMaterialSetFlags();
            
            // Called on every frame, so the controller is registered again after OnDisable removed
            // it.
            AnimeRendererFeature.AddCharIfNotExist(this);

            // Runs before the write loops so destroyed renderers are replaced by a fresh search
            // first.
            RefillAllRenderersIfNeeded();

            if (shouldEditMaterial)
            {
                foreach (var r in allRenderers)
                {
                    GenerateMaterialInstanceAndApplyCachedPropertiesToRenderer(r);
                }
                
                foreach (var r in attachmentRendererList)
                {
                    GenerateMaterialInstanceAndApplyCachedPropertiesToRenderer(r);
                }
            }
            else
            {
                materialPropertyBlock ??= new MaterialPropertyBlock();

                foreach (var r in allRenderers)
                {
                    GenerateMaterialPropertyBlockAndApplyCachedPropertiesToRenderer(r);
                }
                
                foreach (var r in attachmentRendererList)
                {
                    GenerateMaterialPropertyBlockAndApplyCachedPropertiesToRenderer(r);
                }
            }

            // Example: last frame used blocks (false), this frame instances (true), so the next
            // frame rewrites everything.
            forceMaterialIgnoreCacheAndUpdate = lastFrameShouldEditMaterial != shouldEditMaterial;
            lastFrameShouldEditMaterial = shouldEditMaterial;
            
            // Cached after writing, so next frame's comparison is against the values just sent.
            properties.Cache(this);
            
            // A pending request overrides the mode-change result above and forces a full rewrite
            // next frame.
            if (refillAllRenderersRequired || requestForceMaterialUpdate)
            {
                forceMaterialIgnoreCacheAndUpdate = true;
            }
            requestForceMaterialUpdate = false;
        }

        /// <summary>
        /// Requests a forced update, regenerates smoothed normals if enabled, then fills missing
        /// bones.
        /// </summary>
        [SuppressMessage("ReSharper", "InconsistentNaming")]
        private void OnEnable()
        {
            RequestForceMaterialUpdateOnce();
            
            if (generateSmoothedNormals)
            {
                AnimeSmoothNormalUtility.GenerateSmoothedNormals(gameObject);
            }
     
            AutoFillInMissingProperties();
            
            // https://forum.unity.com/threads/last-to-execute-callback-when-spawning-objects.1099356/
            if (Application.isPlaying)
            {
                // Runs a pass at once in play mode, so renderers receive values on the frame the
                // object is enabled instead of waiting for its first LateUpdate.
                LateUpdate();
            }
        }

        /// <summary>
        /// Unregisters from AnimeRendererFeature and drops the property blocks this controller left
        /// on allRenderers.
        /// </summary>
        [SuppressMessage("ReSharper", "InconsistentNaming")]
        private void OnDisable()
        {
            AnimeRendererFeature.Remove(this);

            foreach (var b in allRenderers)
            {
                // Renderer might have already destroyed before calling this function
                if (b)
                {
                    // Dropping the block lets the renderer fall back to its material values.
                    b.SetPropertyBlock(null);
                }
            }
        }
        
       /// <summary>
       /// Clamps values typed into the inspector, regenerates smoothed normals and fills missing
       /// bones. In play mode, on an enabled and active object, it runs LateUpdate immediately so
       /// edits appear at once.
       /// </summary>
       [SuppressMessage("ReSharper", "InconsistentNaming")]
        private void OnValidate()
        {
            // Min(0) attribute only limit slider ui control,
            // does not limit negative number being typed in manually
            boundRadius = Mathf.Max(0, boundRadius);
            // Only clamped to 0 here; GetPerspectiveRemovalRadius raises it further to 0.01 when
            // read.
            perspectiveRemoval.radius = Mathf.Max(0, perspectiveRemoval.radius);
            
            // Keeps the base tint from flipping sign through a negative intensity.
            baseColor.intensity = Mathf.Max(0, baseColor.intensity);
            perCharacterOutlineWidthMultiply = Mathf.Max(0, perCharacterOutlineWidthMultiply);

            if (generateSmoothedNormals)
            {
                // if 2 renderers share the same mesh,
                // it will write 2 different set of normal into the mesh
                AnimeSmoothNormalUtility.GenerateSmoothedNormals(gameObject);
            }
            
            // We update their values in OnValidate/Update function only when in play mode,
            // why? it will 100% pollute user's assets due to agressive caching logic
            
            AutoFillInMissingProperties();

            // Calling LateUpdate while disabled or inactive would write to renderers and
            // re-register a controller that should be idle.
            if (Application.isPlaying && enabled && gameObject.activeInHierarchy)
            {
                LateUpdate();
            }
        }
        
        #endregion

        // true if at least one material instance changed, meaning material has been switched and we might want to reflush material
        private bool GetMaterialsInstances(Renderer r, [NotNull] List<Material> tempMaterialList) {
            // Fills the pooled list with the renderer's current materials, replacing its previous
            // contents.
            r.GetMaterials(tempMaterialList);
            var materialHasSwitchedAndNeedUpdate = false;
            // Compares against the array saved for this renderer. Same length means slot-by-slot
            // replacement; a different length replaces the whole array; no entry means first
            // sight, which counts as a switch.
            if (matListDictionary.TryGetValue(r.GetInstanceID(), out var matList)) {
                if (matList.Length == tempMaterialList.Count) {
                    for (var i = 0; i < matList.Length; ++i) {
                        // Needs to call equals since previous instance might already be destoryed and become invaild/null
                        // https://docs.unity3d.com/ScriptReference/Object-operator_ne.html
                        if (!Equals(matList[i], tempMaterialList[i])) {
                            // Example: stored [A, B], current [A, C]. Slot 1 differs and B is
                            // absent from the current list, so B is destroyed, slot 1 becomes C,
                            // and the method returns true.
                            if (matList[i] != null && !tempMaterialList.Contains(matList[i])) {
                                Destroy(matList[i]);
                            }
                            matList[i] = tempMaterialList[i];
                            materialHasSwitchedAndNeedUpdate = true;
                        }
                    }
                }
                else {
                    foreach (var t in matList) {
                        if (t != null && !tempMaterialList.Contains(t)) {
                            Destroy(t);
                        }
                    }
                    // ToArray copies, because the pooled list is reused and returned after this
                    // pass.
                    matListDictionary[r.GetInstanceID()] = tempMaterialList.ToArray();
                    materialHasSwitchedAndNeedUpdate = true;
                }
            }
            else {
                matListDictionary[r.GetInstanceID()] = tempMaterialList.ToArray();
                materialHasSwitchedAndNeedUpdate = true;
            }

            return materialHasSwitchedAndNeedUpdate;
        }

        /// <summary>
        /// Decides whether the renderer list must be rebuilt (empty, or any entry destroyed) and
        /// rebuilds it. The flag carries the result so LateUpdate can see a refill happened.
        /// </summary>
        private void RefillAllRenderersIfNeeded()
        {
            // When first enable, all renderers is cleared to zero,
            // unity guarantees to call it before any rendering, so we are fine
            refillAllRenderersRequired |= allRenderers.Count == 0;
        
            // when renderers list is not cleared but have null value
            // because one of the renderer that contains these renderers are destroyed
            // but this other controller is not yet destroyed
                
            foreach (var r in allRenderers)
            {
                // Unity's == treats destroyed renderers as null, so one destroyed child is enough
                // to trigger a full rebuild.
                if (r == null)
                {
                    refillAllRenderersRequired = true;
                    break;
                }
            }
        
            if (refillAllRenderersRequired)
            {
                RefillAllRenderers();
                refillAllRenderersRequired = false;
            }
        }

        /// <summary>
        /// Returns 0 without a head bone, so face-normal fixing is switched off rather than using a
        /// stale direction.
        /// </summary>
        private float GetFaceNormalFixAmount()
        {
            if (!doesHeadBoneTransformExist)
            {
                return 0.0f;
            }

            return faceNormalFixAmount;
        }

        public float GetCharacterBoundRadius()
        {
            return boundRadius;
        }
        
        public float GetPerspectiveRemovalAmount()
        {
            return perspectiveRemoval.strength;
        }
        
        /// <summary>
        /// Floors the radius at 0.01: a field value of 0 is returned as 0.01, while 2.5 comes back
        /// unchanged.
        /// </summary>
        public float GetPerspectiveRemovalRadius()
        {
            return Mathf.Max(0.01f, perspectiveRemoval.radius);
        }

        public float GetPerspectiveRemovalStartHeight()
        {
            return perspectiveRemoval.startHeight;
        }
        
        public float GetPerspectiveRemovalEndHeight()
        {
            return perspectiveRemoval.endHeight;
        }
        
        /// <summary>
        /// Searches the hip/spine bone first and then the head from that bone's parent, falling
        /// back to a head search from this transform. Assigned references are never overwritten.
        /// </summary>
        private void AutoFillInMissingProperties()
        {
            void SearchHeadBone(Transform headSearchStartTransform)
            {
                if (!headBoneTransform)
                {
                    // Four passes, each only if the previous found nothing: "head" with the long
                    // exclusion list, "head" excluding only left/right, then the same two passes
                    // for "neck".
                    headBoneTransform = TransformSearchUtils.DepthSearch(headSearchStartTransform, "head",
                        new[] { "left", "right", "band", "scarf", "gear", "phone", "piece", "set", "wrap", "cover", "net", "lamp" });
                }

                if (!headBoneTransform)
                {
                    headBoneTransform = TransformSearchUtils.DepthSearch(headSearchStartTransform, "head", new[] { "left", "right" });
                }

                if (!headBoneTransform)
                {
                    headBoneTransform = TransformSearchUtils.DepthSearch(headSearchStartTransform, "neck",
                        new[] { "left", "right", "lace", "tie", "turtle", "chief", "crew", "brace", "strap", "gaiter", "guard" });
                }

                if (!headBoneTransform)
                {
                    headBoneTransform = TransformSearchUtils.DepthSearch(headSearchStartTransform, "neck", new[] { "left", "right" });
                }
            }
            
            void SearchHipBone(Transform hipSearchStartTransform)
            {
                // Same pattern for the bound center: "spine", then "hip" strict and loose, then
                // "pelvis" strict and loose.
                if (!customBoundInfo.center)
                {
                    customBoundInfo.center = TransformSearchUtils.DepthSearch(hipSearchStartTransform, "spine", new[] { "left", "right" });
                }

                if (!customBoundInfo.center)
                {
                    customBoundInfo.center = TransformSearchUtils.DepthSearch(hipSearchStartTransform, "hip",
                        new[] { "left", "right", "hipster", "hugger", "belt", "boot", "bag", "flask", "brace", "wrap", "chain", "sling" });
                }

                if (!customBoundInfo.center)
                {
                    customBoundInfo.center = TransformSearchUtils.DepthSearch(hipSearchStartTransform, "hip", new[] { "left", "right" });
                }
                
                if (!customBoundInfo.center)
                {
                    customBoundInfo.center = TransformSearchUtils.DepthSearch(hipSearchStartTransform, "pelvis",
                        new[] { "left", "right", "blet", "binder", "support", "floor", "protector", "brace" });
                }

                if (!customBoundInfo.center)
                {
                    customBoundInfo.center = TransformSearchUtils.DepthSearch(hipSearchStartTransform, "pelvis", new[] { "left", "right" });
                }
            }

            // The hip search runs first because its result is the starting point for the head
            // search below.
            SearchHipBone(transform);

            if (customBoundInfo.center)
            {
                // A root-level bone has no parent, so the search then starts from the bone itself.
                var searchFrom = customBoundInfo.center.parent;
                if (searchFrom == null)
                {
                    searchFrom = customBoundInfo.center;
                }

                if (!headBoneTransform)
                {
                    SearchHeadBone(searchFrom);
                    // Axes are chosen only when the head bone was just found here, so a head
                    // assigned earlier keeps its configured axes.
                    AutoFillInFaceForwardDirAndFaceUpDir();
                }
            }

            // if everything failed, fall back to global space
            if (!headBoneTransform)
            {
                // Also reached when no hip/spine bone exists at all.
                SearchHeadBone(transform);
                AutoFillInFaceForwardDirAndFaceUpDir();
            }
        }
        
        // picks the head bone axes that best match world up and this transform's forward
        private void AutoFillInFaceForwardDirAndFaceUpDir()
        {
            // Scores each of the six signed head axes against world up and against this
            // transform's forward, then keeps the best of each.
            if (!headBoneTransform) { return; }

            // Negative infinity lets the first axis always win its first comparison.
            var bestUpDot = float.NegativeInfinity;
            var bestForwardDot = float.NegativeInfinity;
            var bestUpDirection = faceUpDirection;
            var bestForwardDirection = faceForwardDirection;

            for (var direction = TransformDirection.X; direction <= TransformDirection.NegZ; direction++)
            {
                var directionWS = GetFinalFaceDirectionWS(direction);
                var upDot = Vector3.Dot(directionWS, Vector3.up);
                var forwardDot = Vector3.Dot(directionWS, transform.forward);

                // Strict > keeps the earlier axis on a tie, in enum order X, Y, Z, NegX, NegY,
                // NegZ.
                if (upDot > bestUpDot)
                {
                    bestUpDot = upDot;
                    bestUpDirection = direction;
                }

                if (forwardDot > bestForwardDot)
                {
                    bestForwardDot = forwardDot;
                    bestForwardDirection = direction;
                }
            }

            // Both picks are independent, so nothing stops them naming the same axis.
            faceUpDirection = bestUpDirection;
            faceForwardDirection = bestForwardDirection;
        }

        /// <summary>
        /// Takes effect at the end of the current or next LateUpdate, forcing a full rewrite on the
        /// frame after.
        /// </summary>
        private void RequestForceMaterialUpdateOnce()
        {
            requestForceMaterialUpdate = true;
        }

        // return forward or upward considered head direction
        [SuppressMessage("ReSharper", "InconsistentNaming")]
        private Vector3 GetFinalFaceDirectionWS(TransformDirection direction)
        {
            // Needs a non-null headBoneTransform; both callers check it first.
            return direction switch
            {
                TransformDirection.X => headBoneTransform.right,
                TransformDirection.Y => headBoneTransform.up,
                TransformDirection.Z => headBoneTransform.forward,
                TransformDirection.NegX => -headBoneTransform.right,
                TransformDirection.NegY => -headBoneTransform.up,
                TransformDirection.NegZ => -headBoneTransform.forward,
                _ => throw new ArgumentException()
            };
        }

        /// <summary>
        /// Computes this frame's derived values once, so the dirty checks, the write passes and
        /// Cache all see the same numbers.
        /// </summary>
        private void CacheCurrentFrameCalculations()
        {
            // Unity's bool conversion treats a destroyed transform as missing.
            doesHeadBoneTransformExist = headBoneTransform;
            
            if (doesHeadBoneTransformExist)
            {
                FinalFaceDirectionWSForward = GetFinalFaceDirectionWS(faceForwardDirection);
                FinalFaceDirectionWSUp = GetFinalFaceDirectionWS(faceUpDirection);
            }

            // Must precede the perspective-removal center, which falls back to
            // CharacterBoundCenter when there is no head bone.
            CharacterBoundCenter = GetCharacterBoundCenter();
            PerspectiveRemovalCenter = GetPerspectiveRemovalCenter();

            perCharEffectRimColorAsVector = GetPerCharEffectRimColor();

            perCharBaseColorTintAsVector = GetPerCharBaseColorTint();
            perCharOutlineColorTintAsVector = GetPerCharOutlineColorTint();
        }

        private Color GetPerCharEffectRimColor()
        {
            if (rimLightColor.enable == false)
            {
                return Color.clear;
            }
                
            // Example: intensity 2 with color (1, 0.5, 0, 1) gives (2, 1, 0, 2); alpha is scaled
            // too.
            return rimLightColor.intensity * rimLightColor.color;
        }

        private Color GetPerCharBaseColorTint()
        {
            // Example: white times intensity 1.5 gives (1.5, 1.5, 1.5, 1.5).
            return baseColor.color * baseColor.intensity;
        }

        private Color GetPerCharOutlineColorTint()
        {
            // Example: (1, 0.5, 0.5, 1) times (0.5, 1, 1, 1) gives (0.5, 0.5, 0.5, 1).
            return outlineColorData.color * outlineColorData.colorExtra;
        }

        /// <summary>
        /// Picks the custom bound transform if enabled and set; otherwise the center of the union
        /// of renderer bounds; otherwise a point one unit above this transform.
        /// </summary>
        public Vector3 GetCharacterBoundCenter()
        {
            if (customBoundInfo.enable && customBoundInfo.center != null)
            {
                return customBoundInfo.center.position;
            }

            // A refill here can rebuild allRenderers outside LateUpdate's refill step when this is
            // called on an empty list.
            if (allRenderers.Count == 0)
            {
                RefillAllRenderers();
            }
         
            if (allRenderers.Count == 0)
            {
                // return global space approximation
                return this.transform.position + Vector3.up;
            }
            
            // The box is seeded from the first non-null renderer, since encapsulating into
            // default(Bounds) would drag the origin into the result. If every entry is null, the
            // default box stays and its center, the world origin, is returned.
            var boundingBox = default(Bounds);
            {
                var i = 0;
                for (; i < allRenderers.Count; i += 1)
                {
                    var renderer = allRenderers[i];
                    if (renderer != null)
                    {
                        boundingBox = new Bounds(renderer.bounds.center, renderer.bounds.size);
                        break;
                    }
                }
            
                for (var j = i + 1; j < allRenderers.Count; j += 1)
                {
                    var renderer = allRenderers[j];
                    if (renderer != null)
                    {
                        boundingBox.Encapsulate(renderer.bounds);
                    }
                }
            }

            return boundingBox.center;
        }
        
        private Vector3 GetPerspectiveRemovalCenter()
        {
            return GetSelfPerspectiveRemovalCenter();
        }
        
        private Vector3 GetSelfPerspectiveRemovalCenter()
        {
            // The head position is the center when available; otherwise the cached
            // CharacterBoundCenter is used, which is why it is computed first.
            if (doesHeadBoneTransformExist)
            {
                return headBoneTransform.position;
            }
            else
            {
                return CharacterBoundCenter;
            }
        }

        /// <summary>
        /// Gives each child renderer, inactive ones included, to its nearest controller found by
        /// GetComponentInParent. Each controller met has its list cleared the first time, so nested
        /// controllers are rebuilt too and their renderers do not end up in this list.
        /// </summary>
        private void RefillAllRenderers()
        {
            using (CollectionPool<HashSet<AnimePerCharacterRenderController>, AnimePerCharacterRenderController>.Get(out var result)) {
                using var _2 = CollectionPool<List<Renderer>, Renderer>.Get(out var childRenderersList);

                GetComponentsInChildren(true, childRenderersList);
            
                foreach (var childRenderer in childRenderersList)
                {
                    // GetComponentInParent starts at the renderer's own object, so a controller on
                    // the same object claims it.
                    var otherController = childRenderer.transform.GetComponentInParent<AnimePerCharacterRenderController>();

                    // This is possible if getcomponent in children is run after allrenderer list got cleared in inspector
                    if (otherController != null)
                    {
                        // When this function is run, the previous result of all renderers of this 
                        // controller has been lost and become irrecoverable, thus clear it for every (result)character controller
                        if (!result.Contains(otherController))
                        {
                            // The HashSet makes sure each controller is cleared only once per
                            // refill, before its first renderer is added.
                            otherController.allRenderers.Clear();
                            result.Add(otherController);
                        }

                        otherController.allRenderers.Add(childRenderer);
                    }
                }
            }
        }

        /// <summary>
        /// A forced update marks everything dirty without comparing; otherwise only properties
        /// whose value changed since the last Cache are marked. The force flag is not reset here;
        /// LateUpdate recomputes it at its end.
        /// </summary>
        private void UpdateRequireMaterialSetFlags()
        {
            if (forceMaterialIgnoreCacheAndUpdate)
            {
                properties.MarkDirty();
                return;
            }

            properties.MarkDirtyIfChanged(this);
        }
    }
}
