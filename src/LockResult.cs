/// <summary>
/// Enum describing result of lock acquisition
/// May return acquired, held by other user, or offline
/// </summary>
public enum LockResult {Acquired, HeldByOther, Offline}
