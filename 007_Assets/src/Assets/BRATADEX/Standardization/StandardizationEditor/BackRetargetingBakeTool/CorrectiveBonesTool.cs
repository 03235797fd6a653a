/*
 * An empty MonoBehaviour marked ExecuteAlways; it defines no callbacks.
 */
using UnityEngine;

[ExecuteAlways]
public class CorrectiveBonesTool : MonoBehaviour
{

}
