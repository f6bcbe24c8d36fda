namespace MilaTra
{
    /// <summary>
    /// Kind of Windows account the manager runs under.
    /// </summary>
    public enum UserType
    {
        Administrator,
        Standard
    }
}
