/*
 * Holds the server URL and token read during controller Init.
 */
using UnityEngine;

public class ServerAnimationGenerationSettings : MonoBehaviour
{
	public string serverBaseUrl_onnx_3_0 = "";
	
	public string serverJwt = "";
}
