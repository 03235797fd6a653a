/*
 * Redirects Addressables remote bundle URLs to a root supplied by the host, either through the
 * native callback or a direct call. Setting a root installs a transform that runs per resource
 * location and swaps the catalog's own remote base prefix for that root. The base prefix is
 * derived from the first http bundle location found in the loaded catalogs and kept once
 * non-empty. URL_VERSION counts every root assignment so callers can tell a new root was set.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using AOT;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.AddressableAssets.ResourceLocators;
using UnityEngine.ResourceManagement.ResourceLocations;
using UnityEngine.ResourceManagement.ResourceProviders;

public static class AssetBundlesUrlController
{
    private static string ASSET_BUNDLES_URL = "";
    private static string BASE_URL = "";

    public static int URL_VERSION { get; private set; }

    [MonoPInvokeCallback(typeof(HostNativeAPI.SetRemoteAssetBundlesURLDelegate))]
    public static void SetRemoteAssetBundlesURL(IntPtr url)
    {
        SetNewRemoteAssetBundlesURL(Marshal.PtrToStringAnsi(url));
    }

    public static void SetNewRemoteAssetBundlesURL(string url)
    {
        ASSET_BUNDLES_URL = url;
        Addressables.InternalIdTransformFunc = TransformBundlesURL;
        // Increments on every call, even when the same URL is set again.
        ++URL_VERSION;
    }

    private static string TransformBundlesURL(IResourceLocation location)
    {
        // An empty result is not kept, so derivation is retried on each transform until a remote
        // bundle location exists.
        if (string.IsNullOrEmpty(BASE_URL))
        {
            BASE_URL = GetRemoteBundlesBaseUrl();
        }

        if (!string.IsNullOrEmpty(BASE_URL) && location.ResourceType == typeof(IAssetBundleResource) && location.InternalId.StartsWith(BASE_URL, StringComparison.Ordinal))
        {
            var transformedURL = location.InternalId.Replace(BASE_URL, ASSET_BUNDLES_URL);
            return transformedURL;
        }

        return location.InternalId;
    }

    /// <summary>
    /// Derives the remote bundle root from the first remote bundle URL in the
    /// catalog: the file name and the segment above it are dropped, and one
    /// more segment when that one looks like a version.
    /// </summary>
    public static string GetRemoteBundlesBaseUrl()
    {
        foreach (IResourceLocator locator in Addressables.ResourceLocators)
        {
            foreach (object key in locator.Keys)
            {
                if (!locator.Locate(key, typeof(IAssetBundleResource), out IList<IResourceLocation> bundleLocations))
                {
                    continue;
                }

                foreach (IResourceLocation bundleLocation in bundleLocations)
                {
                    if (!bundleLocation.InternalId.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    string baseUrl = bundleLocation.InternalId;
                    baseUrl = StripLastSegment(baseUrl);

                    baseUrl = StripLastSegment(baseUrl);
                    if (LooksLikeVersion(LastSegment(baseUrl)))
                    {
                        baseUrl = StripLastSegment(baseUrl);
                    }

                    return baseUrl;
                }
            }
        }

        // With no remote bundle location, TransformBundlesURL returns every internal id unchanged.
        return "";
    }

    private static string StripLastSegment(string url)
    {
        int index = url.LastIndexOf('/');
        // A URL without any slash is returned as it is.
        return index < 0 ? url : url.Substring(0, index);
    }

    private static string LastSegment(string url)
    {
        int index = url.LastIndexOf('/');
        return index < 0 ? url : url.Substring(index + 1);
    }

    private static bool LooksLikeVersion(string segment)
    {
        // Matches segments such as 3, 1.2.0 or 1.2-ab12f, but not v1.2.
        return Regex.IsMatch(segment, @"^\d+(\.\d+)*(-[0-9a-fA-F]+)?$");
    }
}
