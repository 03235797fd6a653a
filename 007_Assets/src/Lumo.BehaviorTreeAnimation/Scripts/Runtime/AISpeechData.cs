/// <summary>
/// Bundles one speech chunk's body animation, face blend-shape weights and audio, with helpers that
/// format their durations in seconds for tracing.
/// </summary>
public struct AISpeechData
{
	public AIAnimationData animationData;
	public AIBlendShapesData blendShapesData;
	public AIAudioData audioData;

	public static string TraceStr(AISpeechData data)
	{
		var animationData = data.animationData;
		var audioData = data.audioData;
		var blendShapesData = data.blendShapesData;
		// Frame counts become seconds at the fixed FPS, e.g. 90 frames give 3 seconds, while audio
		// reports -1 when its sample rate is 0.
		var animationDuration = animationData.framesCount * 1.0f/ CharacterAnimationData.FPS;
		var audioDuration = audioData.GetDuration();
		var blendShapesDuration = blendShapesData.frameCount * 1.0f/ CharacterAnimationData.FPS;
		return $"AISpeechData: animationDuration: {animationDuration}, audioDuration: {audioDuration}, blendShapes: {blendShapesDuration}";
	}
	
    public static string TraceStr(AIBlendShapesData blendShapesData, AIAudioData audioData)
	{
		var audioDuration = audioData.GetDuration();
		var blendShapesDuration = blendShapesData.frameCount * 1.0f/ CharacterAnimationData.FPS;
		return $"AISpeechData: audioDuration: {audioDuration}, blendShapes: {blendShapesDuration}";
	}
}
