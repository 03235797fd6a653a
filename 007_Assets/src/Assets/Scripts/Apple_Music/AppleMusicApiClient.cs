/*
 * Every member returns a fixed result: no user token, an empty song list for any search, false for
 * adding to the library and a null storefront, while the constructor and setters keep nothing. The
 * serializable classes below nest as response → results → songs → data, a list of songs that each
 * carry attributes and preview URLs.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

public class AppleMusicApiClient
{
    public bool HasUserToken => false;

    public AppleMusicApiClient(AppleMusicAuth auth, string storefrontOverride = null) { }

    public void SetMusicUserToken(string token) { }

    public void SetStorefront(string storefront) { }

    public Task<List<AppleMusicSong>> Search(string query, int limit = 25) => Task.FromResult(new List<AppleMusicSong>());

    public Task<bool> AddToLibrary(string catalogId) => Task.FromResult(false);

    public Task<string> GetUserStorefront() => Task.FromResult<string>(null);
}

// --- Response models ---

[Serializable]
public class AppleMusicSearchResponse
{
    public AppleMusicSearchResults results;
}

[Serializable]
public class AppleMusicSearchResults
{
    public AppleMusicSongResultSet songs;
}

[Serializable]
public class AppleMusicSongResultSet
{
    public List<AppleMusicSong> data;
}

[Serializable]
public class AppleMusicSong
{
    public string id;
    public string type;
    public string href;
    public AppleMusicSongAttributes attributes;
}

[Serializable]
public class AppleMusicSongAttributes
{
    public string name;
    public string artistName;
    public string albumName;
    /// <summary>
    /// Track length in milliseconds, e.g. 215000 for 3 minutes 35 seconds.
    /// </summary>
    public int durationInMillis;
    public string url;
    public List<AppleMusicPreview> previews;
}

[Serializable]
public class AppleMusicPreview
{
    public string url;
}
