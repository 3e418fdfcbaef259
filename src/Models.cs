/*
 * Holds subscription dates: an entity with an expiration date, and a serializable model whose
 * parameterless constructor sets the end date to DateTime.MinValue.
 */
using System;


public class SubscriptionInfoEntity{
    public DateTime expirationDate;

    public SubscriptionInfoEntity(DateTime expirationDate)
    {
        this.expirationDate = expirationDate;
    }
}

[Serializable]
public class SubscriptionInfoModel{
    public DateTime subscriptionEndDate;

    public SubscriptionInfoModel(DateTime subscriptionEndDate)
    {
        this.subscriptionEndDate = subscriptionEndDate;
    }


    public SubscriptionInfoModel()
    {
        subscriptionEndDate = DateTime.MinValue;
    }
}
