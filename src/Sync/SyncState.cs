/*
 * Synchronisation states; Unknown is first, so it is the default value.
 */
namespace SolveLin.Core.Sync;

public enum SyncState { Unknown, Idle, Syncing, Offline, Failed }
