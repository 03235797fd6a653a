using System.Runtime.InteropServices;
using UnityEngine;

/// <summary>
/// The physical keyboard family (us / jis / korean) and the layout's push-to-talk key.
/// Korean keyboards put Hanja where Right Ctrl sits and JIS keyboards put Henkan right
/// of the space bar, where Right Alt sits on a US board; those keys count as the key.
/// </summary>
public static class PhysicalKeyboardLayout
{
    private const int VK_HANJA = 0x19;
    private const int VK_CONVERT = 0x1C;   // 変換 (Henkan)
    private const int KEYBOARD_TYPE_JAPANESE = 7;
    private const int KEYBOARD_TYPE_KOREAN = 8;

    [DllImport("user32.dll")]
    private static extern int GetKeyboardType(int typeFlag);

    private static string familyId;

    /// <summary>"us", "jis" or "korean" — sent to the settings page as keyboardFamily.</summary>
    public static string FamilyId
    {
        get
        {
            if (familyId == null)
            {
                int type = GetKeyboardType(0);
                familyId = type == KEYBOARD_TYPE_JAPANESE ? "jis" : type == KEYBOARD_TYPE_KOREAN ? "korean" : "us";
            }
            return familyId;
        }
    }

    public static KeyCode DefaultPttKey => FamilyId == "korean" ? KeyCode.RightControl : KeyCode.RightAlt;

    public static bool IsHanjaAliasDown(KeyCode key)
    {
        return key == KeyCode.RightControl && FamilyId == "korean" && WindowsAPI.IsVkDown(VK_HANJA);
    }

    public static bool IsJisRightAltAliasDown(KeyCode key)
    {
        return key == KeyCode.RightAlt && FamilyId == "jis" && WindowsAPI.IsVkDown(VK_CONVERT);
    }
}
