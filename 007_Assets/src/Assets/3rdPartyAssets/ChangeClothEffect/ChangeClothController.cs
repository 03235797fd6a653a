/*
 * Swaps a character between two sets of clothing objects, either directly or through a full-screen
 * effect. Start sizes the effect to fill the camera's view at its distance, shows the first set,
 * hides the second and hooks the effect's onHide callback. ChangeCloth only enables the effect, so
 * the swap happens when the effect invokes that callback; ChangeClothImmediate swaps at once.
 */
using System.Collections.Generic;
using Unity.Mathematics;
using UnityEngine;

public class ChangeClothController : MonoBehaviour
{
    public ChangeClothEffect changeClothEffect;
    public Camera camera;
    
    public List<GameObject> cloth1 = new List<GameObject>();
    public List<GameObject> cloth2 = new List<GameObject>();
    
    private int currentClothIndex;

    private void Start()
    {
        Transform effectTransform = changeClothEffect.transform;
        float distance = Vector3.Distance(effectTransform.position, camera.transform.position);
        // This is the frustum height at the effect's distance. For example, a 60° field of view at
        // 10 units gives 2·10·tan(30°) ≈ 11.55.
        float height = 2f * distance * math.tan(math.radians(0.5f * camera.fieldOfView));
        Vector3 localScale = effectTransform.localScale;
        localScale.x *= height;
        localScale.y *= height;
        effectTransform.localScale = localScale;
        
        changeClothEffect.onHide = OnHide;

        foreach (GameObject cl in cloth1)
        {
            cl.SetActive(true);
        }

        foreach (GameObject cl in cloth2)
        {
            cl.SetActive(false);
        }
    }

    void OnHide()
    {
        SwitchCloth();
    }

    void SwitchCloth()
    {
        // Index 0 means the first set is showing; each call flips the index and both sets' active
        // states.
        bool flag = currentClothIndex == 0;
        currentClothIndex = flag ? 1 : 0;
        foreach (GameObject cl in cloth1)
        {
            cl.SetActive(!flag);
        }
        foreach (GameObject cl in cloth2)
        {
            cl.SetActive(flag);
        }
    }

    public void ChangeCloth()
    {
        changeClothEffect.gameObject.SetActive(true);
    }

    public void ChangeClothImmediate()
    {
        SwitchCloth();
    }
}
