public enum BatchBranch
{
    FACE = 0,
    BODY = 1,
}
