/*
 * Editor-only tool that poses a skeleton with one frame taken from native animation output. On the
 * first Update where SceneLoop exists, it takes the binding-pose hierarchy, renames it and
 * collects its bones in depth-first order. It also aligns that hierarchy with the animator.
 * Setting evaluate reads a frame buffer laid out as three root-position floats followed by four
 * rotation floats per bone, in collection order. It applies those values and stops the graph after
 * delay seconds. playGraphAgain restarts the graph.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class GetIdleFrame : MonoBehaviour
{
    public bool evaluate;
    public bool playGraphAgain;
    public float delay;

    private GameObject skeletonDefHierarchy;
    private List<Transform> bones;
    
    /// <summary>
    /// unsafe is needed to read the native frame through a float pointer.
    /// </summary>
    private unsafe void Update()
    {
        if (!Application.isEditor)
        {
            return;
        }

        if (SceneLoop.INSTANCE == null)
        {
            return;
        }
        
        var characterData = SceneLoop.INSTANCE.sceneData.characterData;
        if (skeletonDefHierarchy == null)
        {
            skeletonDefHierarchy = characterData.animationData.bonesMapping.bindingPose.gameObject;
            skeletonDefHierarchy.name = "IdleFrameSkelet";
            
            bones = new List<Transform>();
            // Collection starts at the first child, so bones[0] is that child and receives the
            // root position.
            CollectBones(skeletonDefHierarchy.transform.GetChild(0));

            skeletonDefHierarchy.transform.position = characterData.animationData.animator.transform.position;
            skeletonDefHierarchy.transform.rotation = characterData.animationData.animator.transform.rotation;
        }

        if (evaluate)
        {
            evaluate = false;
            var evalFrame = NativeApiDelegateImpl.GetThreeFrames(0);
            float* framesPtr = (float*)evalFrame;

            // The bone order from CollectBones must match the native layout. Bone 2, for example,
            // reads its rotation from floats 11 to 14 (3 + 2 * 4).
            for (int i = 0; i < bones.Count; i++)
            {
                if (i == 0)
                {
                    // root position
                    var pos = new Vector3(framesPtr[0], framesPtr[1], framesPtr[2]);
                    // Only the position output is kept; the identity rotation is passed just to
                    // fill the call.
                    AnimationUtil.ChangeBasisX(pos, Quaternion.identity, out pos, out _);
                    bones[i].localPosition = pos;
                }
                var rotIndex = 3 + i * 4;
                var rot = new Quaternion(framesPtr[rotIndex], framesPtr[rotIndex + 1], framesPtr[rotIndex + 2], framesPtr[rotIndex + 3]);
                AnimationUtil.ChangeBasisX(Vector3.zero, rot, out _, out rot);
                bones[i].localRotation = rot;
            }
            
            // The graph is stopped after delay seconds rather than at once.
            StartCoroutine(StopGraph());
        }

        if (playGraphAgain)
        {
            playGraphAgain = false;
            characterData.animationData.graph.Play();
        }
    }

    IEnumerator StopGraph()
    {
        yield return new WaitForSeconds(delay);
        SceneLoop.INSTANCE.sceneData.characterData.animationData.graph.Stop();
    }
    
    /// <summary>
    /// Pre-order depth-first walk. A name ending in "_sphere" skips that transform and its whole
    /// subtree.
    /// </summary>
    void CollectBones(Transform tr)
    {
        if (tr.name.EndsWith("_sphere"))
        {
            return;
        }
        bones.Add(tr);
        for (int i = 0; i < tr.childCount; i++)
        {
            CollectBones(tr.GetChild(i));
        }
    }
}
