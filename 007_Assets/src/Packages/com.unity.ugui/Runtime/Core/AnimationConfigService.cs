using System;
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Scripting;

/// <summary>
/// Fetches the character catalog and per-character animation generation parameters from
/// GET /api/characters and caches the animation parameters by character id.
/// </summary>
public class AnimationConfigService
{
  // Main model version requested from the service.
  private const string MODEL_VERSION = "3.1.5";

  // Requested once more for characters whose MODEL_VERSION config carries no usable animation block.
  private const string FALLBACK_MODEL_VERSION = "3.0";

  /// <summary>
  /// Keyed by character id and also holds rows without an assetId, so it can cover characters the
  /// catalog lacks. Rebuilt together with characters only after a successful fetch.
  /// </summary>
  private readonly Dictionary<string, AnimationConfigData> cache = new Dictionary<string, AnimationConfigData>();
  private readonly List<CharacterInfo> characters = new List<CharacterInfo>();

  /// <summary>One row of the character catalog.</summary>
  public sealed class CharacterInfo
  {
    public string id;                 // character id
    public string title;              // display name; falls back to the asset id
    public string sceneId;            // asset id of the character's scene
    public string birthdayDate;       // from bio.date_value
    public string birthdayText;       // from bio.date_str
    public string musicUrl;           // media.music - the character's own music
    public CharacterTheme theme;      // null = no theme
  }

  /// <summary>Reads a style either as a single id (weight 1) or as an array of weighted styles.</summary>
  [Preserve]
  public sealed class StyleOrMixConverter : JsonConverter<StyleWeight[]>
  {
    /// <summary>
    /// Keeps Unity's code stripping from removing this constructor, which only Json.NET calls,
    /// through reflection.
    /// </summary>
    [Preserve]
    public StyleOrMixConverter() { }

    public override StyleWeight[] ReadJson(
      JsonReader reader,
      Type objectType,
      StyleWeight[] existingValue,
      bool hasExistingValue,
      JsonSerializer serializer)
    {
      // Integer, array and null are the only accepted shapes. A string or float id throws, which
      // fails the whole list parse.
      switch (reader.TokenType)
      {
        case JsonToken.Integer:
          // Json.NET reads integers as long, and Convert.ToInt32 throws OverflowException for
          // values outside int range.
          return new[] { new StyleWeight(Convert.ToInt32(reader.Value), 1.0f) };

        case JsonToken.StartArray:
          // The reader sits on StartArray, so the serializer consumes the whole array up to its
          // end token.
          return serializer.Deserialize<StyleWeight[]>(reader);

        case JsonToken.Null:
          return null;

        default:
          throw new JsonSerializationException(
            $"style must be an id or a list of {{style, weight}}, got {reader.TokenType}");
      }
    }

    public override void WriteJson(JsonWriter writer, StyleWeight[] value, JsonSerializer serializer)
    {
      serializer.Serialize(writer, value);
    }
  }

  [Serializable]
  public class AnimationConfigData
  {
    public int? bodyDenoiseSteps;
    public int? faceDenoiseSteps;

    // A single style id or an ordered weighted blend, normalized at parse: one id -> [(id, 1)].
    // null = not set.
    [JsonConverter(typeof(StyleOrMixConverter))]
    public StyleWeight[] animationStyle;
    [JsonConverter(typeof(StyleOrMixConverter))]
    public StyleWeight[] faceAnimationStyle;

    /// <summary>
    /// A config with all four fields null counts as missing and triggers the fallback version
    /// fetch.
    /// </summary>
    public bool IsEmpty
    {
      get
      {
        return !bodyDenoiseSteps.HasValue
            && !faceDenoiseSteps.HasValue
            && animationStyle == null
            && faceAnimationStyle == null;
      }
    }
  }

  // Wire shapes of GET /api/characters.
  [Serializable]
  private class FetchedCharacter
  {
    public string id;                    // -> CharacterInfo.id
    public string title;                 // -> CharacterInfo.title
    public string assetId;               // -> CharacterInfo.sceneId; rows without it stay out of the catalog
    public AnimationConfigData animation;
    public FetchedBio bio;
    public FetchedMedia media;
    public FetchedTheme theme;
  }

  [Serializable]
  private class FetchedTheme
  {
    public string id;
    public FetchedOutfit outfit;
    public FetchedMedia media;
  }

  [Serializable]
  private class FetchedOutfit
  {
    public string cloth;
    public string defaultCloth;
    public string hair;
    public string defaultHair;
    public string background;
  }

  [Serializable]
  private class FetchedMedia
  {
    public string music;         // -> CharacterInfo.musicUrl
  }

  [Serializable]
  private class FetchedBio
  {
    [JsonProperty("date_value")]  public string dateValue;  // -> CharacterInfo.birthdayDate
    [JsonProperty("date_str")]    public string dateStr;    // -> CharacterInfo.birthdayText
  }

  [Serializable]
  private class FetchedCharacterList
  {
    public FetchedCharacter[] characters;
  }

  public IReadOnlyList<CharacterInfo> Characters => characters; // built by Fetch, in service order

  /// <summary>Catalog lookup: the scene id of the character with this id, for callers that
  /// pick from a list they already hold.</summary>
  public static string SceneIdOf(IReadOnlyList<CharacterInfo> catalog, string characterId)
  {
    if (catalog == null || string.IsNullOrEmpty(characterId)) return null;
    foreach (CharacterInfo info in catalog)
    {
      // First match wins when ids repeat.
      if (info.id == characterId) return info.sceneId;
    }
    return null;
  }

  public event Action OnConfigsAvailable;

  // The character's current music url (null when unknown).
  public string GetMusicUrl(string characterId)
  {
    CharacterInfo info = Find(characterId);
    if (info == null) return null;
    // The theme's track wins only when the theme is switched on.
    CharacterTheme t = info.theme;
    // Theme music needs a non-empty url and the switch on; if either is missing, the character's
    // own track is used.
    if (t != null && !string.IsNullOrEmpty(t.musicUrl) && CharacterThemeSettings.IsEnabled(t.kind, characterId))
      return t.musicUrl;
    // Otherwise the character's own track, or null.
    return string.IsNullOrEmpty(info.musicUrl) ? null : info.musicUrl;
  }

  public CharacterTheme GetTheme(string characterId)
  {
    return Find(characterId)?.theme;
  }

  /// <summary>The theme only while its switch is on; with it off the character runs as its
  /// own default.</summary>
  public CharacterTheme GetEnabledTheme(string characterId)
  {
    CharacterTheme t = GetTheme(characterId);
    return t != null && CharacterThemeSettings.IsEnabled(t.kind, characterId) ? t : null;
  }

  private CharacterInfo Find(string characterId)
  {
    if (string.IsNullOrEmpty(characterId)) return null;
    foreach (CharacterInfo info in characters)
    {
      if (info.id == characterId) return info;
    }

    return null;
  }

  public AnimationConfigData GetForCharacter(string characterId)
  {
    if (string.IsNullOrEmpty(characterId)) return null;
    // On a miss TryGetValue leaves result null.
    cache.TryGetValue(characterId, out AnimationConfigData result);
    return result; // null if not cached
  }

  /// <summary>Holder the version coroutine writes its result into.</summary>
  private sealed class FetchResult
  {
    public FetchedCharacterList value;
  }

  /// <summary>One GET /api/characters?modelVersion=<v>. Leaves result.value null when the
  /// request fails or the list could not be read.</summary>
  private static IEnumerator FetchVersion(string baseUrl, string authToken, string modelVersion, FetchResult result)
  {
    string url = baseUrl + "/api/characters?modelVersion=" + modelVersion;
    using (UnityWebRequest request = UnityWebRequest.Get(url))
    {
      request.SetRequestHeader("Authorization", "Bearer " + authToken);
      LoginService.ApplyStandardHeaders(request);
      // In seconds. A timeout comes back as a non-success result and lands in the warning below.
      request.timeout = 15;
      yield return request.SendWebRequest();

      if (request.result != UnityWebRequest.Result.Success)
      {
        Debug.LogWarning($"[AnimationConfigService] HTTP fetch ({modelVersion}) failed "
          + $"(status={request.responseCode}, error={request.error}).");
        yield break;
      }

      FetchedCharacterList parsed;
      try
      {
        parsed = JsonConvert.DeserializeObject<FetchedCharacterList>(request.downloadHandler.text);
      }
      catch (Exception e)
      {
        Debug.LogWarning($"[AnimationConfigService] Parse ({modelVersion}) failed: {e.Message}.");
        yield break;
      }

      // A body of "null", or one without a characters field, is treated like a failed request.
      if (parsed == null || parsed.characters == null)
      {
        Debug.LogWarning($"[AnimationConfigService] Response ({modelVersion}) is empty or null character list.");
        yield break;
      }

      result.value = parsed;
    }
  }

  private static CharacterTheme ToTheme(FetchedTheme t)
  {
    // Unknown ids - or any outfit gap - mean "no theme", never a lit theme with blank clothes.
    if (t == null || !CharacterTheme.IsKnownKind(t.id)) return null;
    FetchedOutfit o = t.outfit;
    // cloth and defaultCloth are required. hair, defaultHair, background and music are optional
    // and stored as null when blank.
    if (o == null || string.IsNullOrEmpty(o.cloth) || string.IsNullOrEmpty(o.defaultCloth)) return null;
    return new CharacterTheme
    {
      kind = t.id,
      cloth = o.cloth,
      defaultCloth = o.defaultCloth,
      hair = NullIfEmpty(o.hair),
      defaultHair = NullIfEmpty(o.defaultHair),
      background = NullIfEmpty(o.background),
      musicUrl = NullIfEmpty(t.media?.music),
    };
  }

  private static string NullIfEmpty(string s) => string.IsNullOrEmpty(s) ? null : s;

  public IEnumerator Fetch(string baseUrl, string authToken)
  {
    // The finally raises OnConfigsAvailable on every exit, including failed fetches, so listeners
    // must cope with an unchanged or empty cache.
    try
    {
      // Build the result set locally and only swap it into the cache/catalog once the fetch
      // succeeds - a failed refresh keeps the previously cached configs and catalog instead
      // of wiping them.
      FetchResult result = new FetchResult();
      // Yielding the nested IEnumerator makes this coroutine wait for the whole request before
      // reading result.value.
      yield return FetchVersion(baseUrl, authToken, MODEL_VERSION, result);
      FetchedCharacterList parsed = result.value;
      if (parsed == null)
      {
        Debug.LogWarning("[AnimationConfigService] Keeping previously cached configs (if any).");
        yield break;
      }

      // One extra fetch of FALLBACK_MODEL_VERSION when any character's config is missing or empty.
      Dictionary<string, AnimationConfigData> fallback = null;
      // Looks for the first row whose config is absent or empty. That row triggers a single extra
      // request covering all rows, then the loop breaks.
      foreach (FetchedCharacter row in parsed.characters)
      {
        if (row == null || string.IsNullOrEmpty(row.id) || (row.animation != null && !row.animation.IsEmpty))
          continue;
        // Created before the request, so a failed fallback fetch leaves it empty rather than null,
        // and rows keep their own config.
        fallback = new Dictionary<string, AnimationConfigData>();
        FetchResult result30 = new FetchResult();
        yield return FetchVersion(baseUrl, authToken, FALLBACK_MODEL_VERSION, result30);
        FetchedCharacterList parsed30 = result30.value;
        foreach (FetchedCharacter row30 in parsed30?.characters ?? Array.Empty<FetchedCharacter>())
        {
          // Fallback rows are taken even when empty, so a character can end up cached with an
          // all-null config.
          if (row30 != null && !string.IsNullOrEmpty(row30.id) && row30.animation != null)
            fallback[row30.id] = row30.animation;
        }
        break;
      }

      // Cleared only here, after the primary fetch has parsed; a failed fallback fetch does not
      // block the refresh.
      cache.Clear();
      characters.Clear();
      int parsedCount = 0;
      foreach (FetchedCharacter row in parsed.characters)
      {
        // With repeated ids, the later row overwrites the cache entry, both rows go into the
        // catalog, and Find returns the first.
        if (row == null || string.IsNullOrEmpty(row.id)) continue;

        AnimationConfigData anim = row.animation;
        if ((anim == null || anim.IsEmpty)
            && fallback != null
            && fallback.TryGetValue(row.id, out AnimationConfigData fb))
          anim = fb;
        // A character with no config in either version is left out of the cache, so
        // GetForCharacter returns null for it.
        if (anim != null)
        {
          cache[row.id] = anim;
          parsedCount++;
        }

        if (!string.IsNullOrEmpty(row.assetId))
          characters.Add(new CharacterInfo
          {
            id = row.id,
            title = string.IsNullOrEmpty(row.title) ? row.assetId : row.title,
            sceneId = row.assetId,
            birthdayDate = row.bio?.dateValue,
            birthdayText = row.bio?.dateStr,
            musicUrl = row.media?.music,
            theme = ToTheme(row.theme),
          });
      }

      Debug.Log($"[AnimationConfigService] Cached {parsedCount} animation config(s), "
        + $"{characters.Count} character(s) in catalog.");
    }
    finally
    {
      OnConfigsAvailable?.Invoke();
    }
  }
}
