/*
 * Drives one character bone from one virtual bone inside an animation job. Each Update can copy a
 * retargeted world position from the source handle to the target handle. It then rotates the
 * target in two passes so that two axis pairs from the bind data line up between the bones.
 * VirtualBoneDriver does the retargeting and axis math; this struct only sets the order of reads
 * and writes on the stream.
 */
using UnityEngine;
using UnityEngine.Animations;

namespace AI
{
    public struct VirtualBoneToCharacterBoneDriver
    {
        /// <summary>
        /// Supplies the drivePosition switch and the source and target local axes for both
        /// alignment passes.
        /// </summary>
        private readonly VirtualBoneBindData bindData;
        public TransformStreamHandle source;
        public TransformStreamHandle target;
        public readonly BoneTypeObtebex boneType;
    
        public VirtualBoneToCharacterBoneDriver(VirtualBoneBindData bindData, TransformStreamHandle source, TransformStreamHandle target, BoneTypeObtebex boneType)
        {
            this.bindData = bindData;
            this.source = source;
            this.target = target;
            this.boneType = boneType;
        }
    
        public void Update(AnimationStream stream)
        {
            Matrix4x4 sourceLocalToWorldMatrix;
            Matrix4x4 targetLocalToWorldMatrix;
            Quaternion targetLocalRotation;

            if (bindData.drivePosition)
            {
                Vector3 sourcePosition = source.GetPosition(stream);
                Vector3 retargetedPosition = VirtualBoneDriver.RetargetPosition(sourcePosition, bindData);
                target.SetPosition(stream, retargetedPosition);
            }

            sourceLocalToWorldMatrix = source.GetLocalToWorldMatrix(stream);
            targetLocalToWorldMatrix = target.GetLocalToWorldMatrix(stream);
            targetLocalRotation = target.GetLocalRotation(stream);
            VirtualBoneDriver.AlignAxes(
                sourceLocalToWorldMatrix,
                bindData.axisASourceLocalSpace,
                targetLocalToWorldMatrix,
                bindData.axisATargetLocalSpace,
                ref targetLocalRotation
            );
            target.SetLocalRotation(stream, targetLocalRotation);
            
            // Re-read after the first write so the second alignment starts from the target pose
            // that already has axis A aligned.
            targetLocalToWorldMatrix = target.GetLocalToWorldMatrix(stream);
            VirtualBoneDriver.AlignAxes(
                sourceLocalToWorldMatrix,
                bindData.axisBSourceLocalSpace,
                targetLocalToWorldMatrix,
                bindData.axisBTargetLocalSpace,
                ref targetLocalRotation
            );
            target.SetLocalRotation(stream, targetLocalRotation);
        }
    }
}
