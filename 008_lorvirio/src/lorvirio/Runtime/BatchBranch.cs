/// <summary>
/// Selects the face or body branch; FaceCPP and face are aliases of FACE (0).
/// </summary>
public enum BatchBranch
{
    FACE = 0,
    BODY = 1,
    FaceCPP = FACE,
    face = FACE,
}
