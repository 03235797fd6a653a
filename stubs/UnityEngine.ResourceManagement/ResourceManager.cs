// Stand-in for Addressables: the resource manager; here it only keeps operation reference counts.
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine.ResourceManagement
{
    public class ResourceManager
    {
        public void Acquire(AsyncOperationHandle handle)
        {
            handle.Op.Acquire();
        }
    }
}
