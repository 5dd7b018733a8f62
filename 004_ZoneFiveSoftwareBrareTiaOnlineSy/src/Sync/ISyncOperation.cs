/*
 * Declares a single sync step that runs when Do is called.
 */
namespace ZoneFiveSoftware.BrareTia.OnlineSyncPlugin.Sync {
    interface ISyncOperation {
        void Do();
    }
}
