/// <summary>
/// Callbacks for subscription level changes, which pass the read-only state, and for taps on
/// subscription info.
/// </summary>
public interface SubscriptionInfoReciever
{
    void subscriptionLevelHasChanged(bool isReadOnly);
}

public interface SubscriptionInfoViewDelegate
{
    void subscriptionInfoTapped();
}
