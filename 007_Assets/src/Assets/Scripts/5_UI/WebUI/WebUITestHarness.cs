using UnityEngine;

namespace UI.WebUI
{
    /// <summary>
    /// Integration-test hook of the web UI: in a test run (IntegrationTestLog enabled) it
    /// records in the log when the web UI host has come up; in other runs it removes itself.
    /// </summary>
    public class WebUITestHarness : MonoBehaviour
    {
        void Start()
        {
            if (!IntegrationTestLog.IsEnabled) Destroy(this);
        }

        void Update()
        {
            var ui = WebUIManager.Instance;
            if (ui == null || !ui.IsInitialized) return;
            Debug.Log($"[WebUITestHarness] web UI initialized (dist={ui.DistRoot}) at frame {Time.frameCount}");
            enabled = false;
        }
    }
}
