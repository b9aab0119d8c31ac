/*
 * Describes a resource's subscription as bit flags and gives extension checks that test
 * combinations of them; ResourceSubscriptionStateUtils changes the flags through the resource
 * itself.
 */
namespace Lanrora.Model
{
    [System.Flags]
    public enum SubscriptionState
    {
        SS_NONE = 0,
        SS_SUBSCRIBED = 0x1,
        SS_SUBSCRIBING = 0x2,
        SS_UNSUBSCRIBING = 0x4,
        SS_INSTALLED = 0x8,
        SS_ENABLED = 0x10,
        SS_UPDATE_AVAILABLE = 0x20,
        SS_UPDATE_FORCED = 0x40,

        /// <summary>
        /// The changes that a finished job has carried out.
        /// </summary>
        ChangeBits = SS_SUBSCRIBING | SS_UPDATE_AVAILABLE | SS_UPDATE_FORCED
    }

    public enum ServerSubscriptionState
    {
        Current,
        Stale
    }

    public static class SubscriptionStateUtils
    {
        public static bool LocallyInstalledAndEnabled(this SubscriptionState state)
        {
            const SubscriptionState installedAndEnabled = SubscriptionState.SS_INSTALLED | SubscriptionState.SS_ENABLED;
            // Both bits are needed: 0x08 alone gives false, 0x18 gives true.
            return (state & installedAndEnabled) == installedAndEnabled;
        }

        public static bool UpdateAvailable(this SubscriptionState state)
        {
            return (state & (SubscriptionState.SS_UPDATE_AVAILABLE | SubscriptionState.SS_UPDATE_FORCED)) != 0;
        }

        public static bool ReadyToUpdate(this SubscriptionState state)
        {
            // Only SS_UPDATE_AVAILABLE counts here, unlike UpdateAvailable: installed, enabled and
            // forced alone (0x58) is not ready.
            return state.LocallyInstalledAndEnabled()
                && (state & SubscriptionState.SS_UPDATE_AVAILABLE) != 0
                && !state.IsUnSubscribing();
        }

        public static bool IsLogicallySubscribed(this SubscriptionState state)
        {
            // Unsubscribing cancels subscribed: 0x05 gives false.
            return (state & SubscriptionState.SS_SUBSCRIBED) != 0 && !state.IsUnSubscribing();
        }

        public static bool IsSubscribing(this SubscriptionState state)
        {
            return (state & SubscriptionState.SS_SUBSCRIBING) != 0;
        }

        public static bool IsUnSubscribing(this SubscriptionState state)
        {
            return (state & SubscriptionState.SS_UNSUBSCRIBING) != 0;
        }
    }

    public static class ResourceSubscriptionStateUtils
    {
        public static void ClearFlag(IResource resource, SubscriptionState flags)
        {
            // Goes through the resource, whose ClearFlag changes State and raises its change.
            resource.ClearFlag(flags);
        }
    }
}
