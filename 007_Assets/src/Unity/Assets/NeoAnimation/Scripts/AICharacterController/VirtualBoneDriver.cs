/*
 * Binds a target bone to a source bone through two direction axes and a world offset, kept per
 * bone in the shared VirtualBonesData asset at index. Connect and Bind capture the axes in both
 * bones' local spaces. UpdateTargetTransform then moves and turns the target to follow the source,
 * and UpdateSourceTransform does the reverse. It also runs in edit mode, where a disconnected
 * driver keeps rebinding to the current poses.
 */
using Unity.Mathematics;
using UnityEngine;
using AnimationMath;

[ExecuteInEditMode]
public class VirtualBoneDriver : MonoBehaviour
{
    public Transform source;
    public Transform target;

    [Range(0.001f, 10f)]
    public float gizmoScale = 1f;

    [UnityEngine.SerializeField,
        UnityEngine.HideInInspector]
    private bool isConnected;

    public bool IsConnected
    {
        get
        {
            return isConnected;
        }
    }

    public VirtualBonesData virtualBonesData;
    [UnityEngine.HideInInspector]
    public int index;

    public VirtualBoneBindData BindData
    {
        get
        {
            return virtualBonesData.bindDatas[index];
        }
    }

    /// <summary>
    /// Axis A defaults to the target's local X axis, and the driver is bound to the poses the bones
    /// have at the time of the call.
    /// </summary>
    public void Init(Transform target, Transform source, VirtualBonesData virtualBonesData, int index)
    {
        this.target = target;
        this.source = source;
        this.virtualBonesData = virtualBonesData;
        this.index = index;
        Connect(Vector3.right);
    }

    public void InitAxesAndBind(Vector3 newBindAxisTargetLocalSpace)
    {
        InitBindAxes(newBindAxisTargetLocalSpace);
        Bind();
    }

    public void InitBindAxes(Vector3 newBindAxisTargetLocalSpace)
    {
        VirtualBoneBindData bindData = virtualBonesData.bindDatas[index];
        bindData.axisATargetLocalSpace = newBindAxisTargetLocalSpace;
        // Axis B must not lie close to axis A. When |dot(axisA, up)| is 0.75 or more, forward is
        // used instead of up; e.g. axis A (0,1,0) gives forward and (1,0,0) gives up.
        if (math.abs(math.dot(bindData.axisATargetLocalSpace, Vector3.up)) < 0.75f)
        {
            bindData.axisBTargetLocalSpace = Vector3.up;
        }
        else
        {
            bindData.axisBTargetLocalSpace = Vector3.forward;
        }
        virtualBonesData.bindDatas[index] = bindData;
    }

    public void Bind()
    {
        VirtualBoneBindData bindData = virtualBonesData.bindDatas[index];
        Vector3 bindAxisTargetWorldSpace = target.TransformDirection(bindData.axisATargetLocalSpace);
        // The same world direction is stored in source local space, so it turns with the source
        // from here on.
        bindData.axisASourceLocalSpace = source.InverseTransformDirection(bindAxisTargetWorldSpace);

        Vector3 bindAxisTargetWorldSpace2 = target.TransformDirection(bindData.axisBTargetLocalSpace);
        bindData.axisBSourceLocalSpace = source.InverseTransformDirection(bindAxisTargetWorldSpace2);
        // The offset is in world space and is not rotated with the source, so the target keeps the
        // same world displacement from it whatever the source's rotation.
        bindData.offset = target.position - source.position;
        virtualBonesData.bindDatas[index] = bindData;
    }

    public void UpdateTargetTransform()
    {
        VirtualBoneBindData bindData = virtualBonesData.bindDatas[index];
        if (IsConnected)
        {
            if (bindData.drivePosition)
            {
                target.position = RetargetPosition(source.position, bindData);
            }

            // Rotation is matched in two steps. Axis A is first turned onto where the source now
            // carries it. Axis B is then measured in the already-rotated target, so the second
            // turn starts from the first one's result.
            Vector3 boneAWorldSpace = source.TransformDirection(bindData.axisASourceLocalSpace);
            Vector3 boneBWorldSpace = source.TransformDirection(bindData.axisBSourceLocalSpace);

            Vector3 boneALocalSpace = target.InverseTransformDirection(boneAWorldSpace);
            Quaternion rotA = FromToRotation.Get(bindData.axisATargetLocalSpace, boneALocalSpace);
            target.localRotation = target.localRotation * rotA;

            Vector3 boneBLocalSpace = target.InverseTransformDirection(boneBWorldSpace);
            Quaternion rotB = FromToRotation.Get(bindData.axisBTargetLocalSpace, boneBLocalSpace);
            target.localRotation = target.localRotation * rotB;
        }
        else if (Application.isEditor)
        {
            // While the driver is disconnected in the editor, the bind data is recomputed from the
            // current poses on every update.
            Bind();
        }
    }

    public static Vector3 RetargetPosition(Vector3 sourcePosition, VirtualBoneBindData bindData)
    {
        return sourcePosition + bindData.offset;
    }

    public static void AlignAxes(Matrix4x4 sourceLocalToWorld, Vector3 sourceAxisLocalSpace, Matrix4x4 targetLocalToWorld, Vector3 targetAxisLocalSpace, ref Quaternion targetLocalRotation)
    {
        // A w of 0 makes the matrix transform a direction only, ignoring translation; the inverse
        // target matrix then brings it into target local space.
        Vector4 boneA = sourceLocalToWorld * new Vector4(sourceAxisLocalSpace.x, sourceAxisLocalSpace.y, sourceAxisLocalSpace.z, 0f);
        Vector3 boneALocalSpace = targetLocalToWorld.inverse * boneA;
        Quaternion rotA = FromToRotation.Get(targetAxisLocalSpace, boneALocalSpace);
        targetLocalRotation = targetLocalRotation * rotA;
    }


    /// <summary>
    /// The mirror of UpdateTargetTransform: it places the source at the target position minus the
    /// offset and turns the source's stored axes onto where the target's axes now point.
    /// </summary>
    public void UpdateSourceTransform()
    {
        VirtualBoneBindData bindData = virtualBonesData.bindDatas[index];
        if (IsConnected)
        {
            if (bindData.drivePosition)
            {
                source.position = target.position - bindData.offset;
            }

            Vector3 boneAWorldSpace = target.TransformDirection(bindData.axisATargetLocalSpace);
            Vector3 boneBWorldSpace = target.TransformDirection(bindData.axisBTargetLocalSpace);

            Vector3 boneALocalSpace = source.InverseTransformDirection(boneAWorldSpace);
            Quaternion rotA = FromToRotation.Get(bindData.axisASourceLocalSpace, boneALocalSpace);
            source.localRotation = source.localRotation * rotA;

            Vector3 boneBLocalSpace = source.InverseTransformDirection(boneBWorldSpace);
            Quaternion rotB = FromToRotation.Get(bindData.axisBSourceLocalSpace, boneBLocalSpace);
            source.localRotation = source.localRotation * rotB;
        }
    }

    /// <summary>
    /// Rebinds with the stored axis A, so axis B is chosen again and both source-space axes and the
    /// offset are recomputed from the current poses.
    /// </summary>
    public void Connect()
    {
        VirtualBoneBindData bindData = virtualBonesData.bindDatas[index];
        Connect(bindData.axisATargetLocalSpace);
    }

    public void Connect(Vector3 newBindAxisTargetLocalSpace)
    {
        InitAxesAndBind(newBindAxisTargetLocalSpace);
        isConnected = true;
    }

    /// <summary>
    /// Sets all four axes directly without calling Bind, so the stored offset is left unchanged.
    /// </summary>
    public void Connect(Vector3 axisATargetLocalSpace, Vector3 axisBTargetLocalSpace, Vector3 axisASourceLocalSpace, Vector3 axisBSourceLocalSpace)
    {
        VirtualBoneBindData bindData = virtualBonesData.bindDatas[index];
        bindData.axisATargetLocalSpace = axisATargetLocalSpace;
        bindData.axisBTargetLocalSpace = axisBTargetLocalSpace;
        bindData.axisASourceLocalSpace = axisASourceLocalSpace;
        bindData.axisBSourceLocalSpace = axisBSourceLocalSpace;
        virtualBonesData.bindDatas[index] = bindData;
        isConnected = true;
    }

    public void Disconnect()
    {
        isConnected = false;
    }

}
