/*
 * Keeps a shared lasso on/off flag with a local or global mode, raising Changed with the new on
 * value only when a call alters that state.
 */
namespace TerraTag;

public static class TerraTagLassoState
{
    public static event System.Action<bool>? Changed;

    public static bool Active { get; private set; }

    public static bool GlobalMode { get; private set; }

    public static void SetActive(bool active)
    {
        SetActive(active, false);
    }

    public static void SetActive(bool active, bool globalMode)
    {
        if (!active)
        {
            // Turning off while already off does nothing, so listeners never get a repeated false.
            if (!Active && !GlobalMode) return;
            Active = false;
            GlobalMode = false;
            Changed?.Invoke(false);
            return;
        }

        // Switching mode while active still fires Changed(true); for example, going from local to
        // global raises it again.
        if (Active && GlobalMode == globalMode) return;
        Active = true;
        GlobalMode = globalMode;
        Changed?.Invoke(true);
    }

    public static void Toggle()
    {
        ToggleLocal();
    }

    public static void ToggleLocal()
    {
        if (Active && !GlobalMode)
        {
            SetActive(false, false);
            return;
        }

        SetActive(true, false);
    }

    public static void ToggleGlobal()
    {
        // Toggling global while local mode is active switches to global instead of turning the
        // lasso off.
        if (Active && GlobalMode)
        {
            SetActive(false, false);
            return;
        }

        SetActive(true, true);
    }
}
