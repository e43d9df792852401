namespace Services.Base.Interfaces
{
    /// <summary>
    /// Common contract of the services, with no members of its own.
    /// </summary>
    public interface IServiceBase
    {
    }
}
