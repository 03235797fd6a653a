// Stand-in for Addressables: where a registered asset or scene is found.
using System;

namespace UnityEngine.ResourceManagement.ResourceLocations
{
    public interface IResourceLocation
    {
        string InternalId { get; }
        Type ResourceType { get; }
    }

    internal sealed class ResourceLocation : IResourceLocation
    {
        public ResourceLocation(string internalId, Type resourceType)
        {
            InternalId = internalId;
            ResourceType = resourceType;
        }

        public string InternalId { get; }
        public Type ResourceType { get; }
    }
}
