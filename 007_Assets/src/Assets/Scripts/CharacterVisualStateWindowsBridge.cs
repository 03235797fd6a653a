using Newtonsoft.Json.Linq;
using UI.WebUI;
using UnityEngine;

/// <summary>
/// Pushes the per-character visualState snapshot through the window manager's
/// post_to_agent bridge on its own channel; <see cref="GetCurrentEnvelope"/> supplies
/// the current value on request.
/// </summary>
public static class CharacterVisualStateWindowsBridge
{
  private const string LiveChannel = "character-visual-state";

  /// <summary>
  /// Fails silently when there is no manager, no character id, an empty or unparseable snapshot, or
  /// no window manager. In those cases nothing is posted.
  /// </summary>
  public static void Send(string snapshotJson)
  {
    WebUIManager manager = WebUIManager.Instance;
    if (manager == null)
    {
      return;
    }
    string characterId = manager.CurrentCharacterId;
    if (string.IsNullOrEmpty(characterId) || string.IsNullOrEmpty(snapshotJson))
    {
      return;
    }
    JObject snapshot;
    try
    {
      snapshot = JObject.Parse(snapshotJson);
    }
    catch
    {
      return;
    }
    WebUIWindowManager windowManager = manager.GetComponent<WebUIWindowManager>();
    if (windowManager == null)
    {
      return;
    }
    windowManager.PostToAgentBridge(LiveChannel, BuildEnvelope(characterId, snapshot));
  }
  
  /// <summary>
  /// Current envelope for the post_to_agent handshake. The snapshot is captured
  /// when asked for, not taken from a cache.
  /// </summary>
  public static JObject GetCurrentEnvelope()
  {
    WebUIManager manager = WebUIManager.Instance;
    if (manager == null)
    {
      return null;
    }
    string characterId = manager.CurrentCharacterId;
    if (string.IsNullOrEmpty(characterId))
    {
      return null;
    }
    SceneVisualStateData visualState = WindowsAppLoop.INSTANCE?.appData?.sceneData?.sceneVisualStateData;
    if (visualState == null)
    {
      return null;
    }
    // Refreshes the static SNAPSHOT from the live data, so it must run before SNAPSHOT is
    // serialized below.
    SceneVisualStateController.WriteSnapshot(visualState);
    JObject snapshot;
    try
    {
      // Round-trips through JsonUtility because the envelope needs a JObject. Any parse failure
      // returns null, the same result as missing data.
      snapshot = JObject.Parse(JsonUtility.ToJson(SceneVisualStateData.SNAPSHOT));
    }
    catch
    {
      return null;
    }
    return BuildEnvelope(characterId, snapshot);
  }

  private static JObject BuildEnvelope(string characterId, JObject snapshot)
  {
    // The same shape is used for live pushes and handshake replies, so receivers parse both alike.
    return new JObject
    {
      ["characterId"] = characterId,
      ["snapshot"] = snapshot
    };
  }
}
