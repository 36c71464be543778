using System.Linq;

/// <summary>
/// Singleton containing a reference to the dll to prevent us from repeatedly deserializing
/// infomation. Ensures Havok is properly shutdown, otherwise we will have memory leaks.
/// That, or we would initialize it so it is always available but only shutdown when the
/// full game scene destroys or exits.
/// </summary>
public class HavokGlobal : UnitySingleton<HavokGlobal>
{
    /// <summary>
    /// The count is static, so the DLL is initialised once for the first Awake and shut down when
    /// the count drops back to 0.
    /// </summary>
    private static int RefCount = 0;

    /// <summary>
    /// Inheriting classes need to make sure they call base.Awake() to ensure
    /// Havok is initialized before use.
    /// </summary>
    public override void Awake() {
        // base.Awake may destroy a duplicate, but the count is still incremented below. That
        // duplicate's OnDestroy decrements it again, so the count stays balanced.
        base.Awake();

        if(RefCount == 0) {
            HavokDLL.Init(ErrorHandler);
        }

        RefCount++;
    } // End of Function

    /// <summary>
    /// Decides when Havok should be destroyed (and it wont waste CPU time sending messages
    /// when it shutting down during a application exit.
    /// </summary>
    public override void OnDestroy() {
        RefCount--;

        if (RefCount == 0) {
            // This runs only when the last instance is destroyed. If more decrements than
            // increments occur, the count goes negative and shutdown never runs.
            HavokDLL.Shutdown();
        }
    } // End of Function

    private static void ErrorHandler(string text) {
        UnityEngine.Debug.LogError(text);
    }
} // End of Class
