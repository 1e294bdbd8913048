namespace Spectating;

/// <summary>Who can find a hosted Steam lobby. FriendsOnly is 0, the default.</summary>
internal enum NetworkDefaults
{
    FriendsOnly,
    Public,
    // The name the direct-IP host start gives the default.
    NewCampaignOption = FriendsOnly
}
