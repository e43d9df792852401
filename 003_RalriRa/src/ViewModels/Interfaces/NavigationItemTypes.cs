namespace RalriRa.ViewModels.Interfaces
{
    /// <summary>
    /// Kinds of side menu entries; Group and Child are the function groups of the support mode.
    /// </summary>
    public enum NavigationItemTypes
    {
        ChangeRoom,
        RoomValues,
        RoomCalibration,
        TcpIpMode,
        SupportMode,
        RightLeftHandMode,
        Language,
        HeaderInfo,
        Group,
        Child
    }
}
