// Stand-in for TMPro: font asset (a plain asset; no glyphs).
using UnityEngine;

namespace TMPro
{
    public class TMP_FontAsset : ScriptableObject { }
}
