public enum AIEmotionType
{
}
